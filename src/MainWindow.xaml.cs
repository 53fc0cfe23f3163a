/*
 * Runs the launcher window. A master-account session in `masterPortal` selects one owned game
 * account, whose game session token goes into `portal`. From there the window checks, installs and
 * localizes the client files and starts the game. Pressing Play goes through
 * PrepareLauncherForPlay (a fresh launcher self-update check, then a manifest fetch), then either
 * an install or a launch with connectivity and file checks. A launch hands the process to
 * BeginGameSession, which hides the window behind a tray icon; when the process exits, a debounced
 * timer brings the window back, centered on the monitor it was on. The flags `busy`,
 * `discovering`, `changingAccount` and `checking` act as reentrancy guards on the UI thread, and
 * UpdateLabels and UpdatePlayButton recompute control states from them. Closing is turned into
 * hiding while a game is tracked, and into a cancel request while an operation runs.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Net.Http;
using System.Linq;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace ElriTec.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the master-account session. Its Token is separate from the per-game-account token kept
    /// in `portal`, which is replaced on every account selection.
    /// </summary>
    private readonly Portal masterPortal = new();
    /// <summary>
    /// Null until RefreshMaster succeeds. HasMasterSession and the auth/profile panel switch in
    /// ShowProfile depend on it.
    /// </summary>
    private MasterView? masterView;
    /// <summary>
    /// `changingAccount` blocks overlapping sign-in, logout and account switches, and disables
    /// Play. `renderingAccounts` suppresses GameAccountChanged while RenderAccounts reassigns the
    /// list and its selection.
    /// </summary>
    private bool changingAccount, renderingAccounts;
    /// <summary>
    /// Set by BeginGameSession and cleared by GameExited or DisposeGameSession. Non-null is what
    /// ActiveGameAlive reports.
    /// </summary>
    private Process? activeGame;
    private DonationBridge? donationBridge;
    /// <summary>
    /// Holds the window's visual tree while it is hidden for the game. ShowLauncherAfterGame puts
    /// it back, and a non-null value means content is currently detached.
    /// </summary>
    private object? suspendedContent;
    private WinForms.NotifyIcon? gameTray;
    private Drawing.Icon? trayImage;
    /// <summary>
    /// Device name of the screen the launcher occupied at launch. CenterOnGameMonitor looks it up
    /// again on return.
    /// </summary>
    private string? gameMonitor;
    /// <summary>
    /// `returnPending` marks a scheduled return after game exit. `forceLauncherExit` lets the
    /// tray's exit item close the window despite a running game. `windowInitialized` makes
    /// WindowLoaded's startup work run once.
    /// </summary>
    private bool returnPending, forceLauncherExit, windowInitialized;
    /// <summary>
    /// Clocks of the looping background animations, kept so StopAmbientEffects can halt them while
    /// the window is hidden.
    /// </summary>
    private readonly List<System.Windows.Media.Animation.AnimationClock> ambientClocks = [];
    /// <summary>
    /// Captured in BeginGameSession and reapplied in ShowLauncherAfterGame once the game has
    /// exited, so the window returns at its pre-launch size.
    /// </summary>
    private double gameWindowWidth = 1220, gameWindowHeight = 790;
    /// <summary>
    /// Used as a debounce: every Stop/Start pair restarts the full 900 ms wait, so a burst of
    /// display changes delays the return until they stop.
    /// </summary>
    private readonly DispatcherTimer returnTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// UTC deadline set 5 seconds after game exit. Until then, display-setting changes re-arm the
    /// return timer even if no return is pending.
    /// </summary>
    private DateTime recenterUntil;
    /// <summary>
    /// Non-null once SelfUpdater.Prepare has produced an update. Further checks are then skipped,
    /// Play shows "Update", and the restart button appears.
    /// </summary>
    private PreparedUpdate? launcherUpdate;
    private bool updateChecking;
    private bool waitingForLauncherUpdate;
    /// <summary>
    /// Incremented for every check. Progress callbacks compare it with the value they captured, so
    /// reports from an older check are dropped.
    /// </summary>
    private int updateGeneration;
    /// <summary>
    /// Rendered by the switch in UpdateLabels, so each value set elsewhere must match one of its
    /// cases. "idle" and any unknown value fall to the default text.
    /// </summary>
    private string updateState = "idle";
    /// <summary>
    /// Non-null only while a check runs. CheckLauncherUpdateClicked cancels through it.
    /// </summary>
    private CancellationTokenSource? updateCheckCancellation;
    /// <summary>
    /// The most recent check task. CheckLauncherUpdate awaits it so concurrent callers share one
    /// running check.
    /// </summary>
    private Task? updateCheckTask;
    /// <summary>
    /// Earliest UTC time at which the 40-second timer may start an automatic check. It is pushed 15
    /// minutes ahead whenever a check starts, including checks that later fail.
    /// </summary>
    private DateTime nextUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// Cancelled in WindowClosing. It is linked into every update check and passed to the manifest
    /// fetch before play, so that pending work stops on close.
    /// </summary>
    private readonly CancellationTokenSource updateLifetime = new();
    private int updatePercent;
    private QuestVoiceBridge? questVoice;
    private DirectLogin? directLogin;
    private User? user;
    private Manifest? manifest;
    /// <summary>
    /// Cancellation source of the action currently run by Run. It is null otherwise, so
    /// CancelDownload and WindowClosing do nothing outside Run.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// `installed` means the client executable's hash matched the manifest. `busy` covers Run
    /// actions, the launch sequence and the update restart. `checking` guards the status poll.
    /// `closing` is set once close proceeds, so late callbacks skip UI work. `discovering` and
    /// `discoveryFailed` track manifest discovery.
    /// </summary>
    private bool installed, busy, checking, closing, discovering, discoveryFailed;

    /// <summary>
    /// Requires both a loaded view and a token. A token restored from preferences does not count
    /// until RefreshMaster has succeeded with it.
    /// </summary>
    private bool HasMasterSession => masterView is not null && !string.IsNullOrEmpty(masterPortal.Token);
    /// <summary>
    /// Also true while LanguagePacks reports the game as running, so account changes are refused
    /// while the game is open.
    /// </summary>
    private bool AccountLocked => busy || discovering || changingAccount || LanguagePacks.GameRunning();

    /// <summary>
    /// Loads a remembered master token and, if one exists, fetches the account view and selects a
    /// game account. If the server answers "session_expired", the stored token is erased so the
    /// next start shows the sign-in form. Any other error keeps the token for a later retry.
    /// </summary>
    private async Task RestoreMaster()
    {
        masterPortal.Token = Preferences.LoadMasterToken();
        if (masterPortal.Token is null)
        {
            return;
        }
        // Blocks user-initiated account actions while the restore is in flight. The finally block
        // clears it and refreshes the labels on every path.
        changingAccount = true;
        try
        {
            await RefreshMaster();
        }
        catch (Exception ex)
        {
            AuthMessage.Text = Friendly(ex);
            if (ex.Message == "session_expired")
            {
                masterPortal.Token = null;
                Preferences.SaveMasterToken(null);
            }
        }
        finally
        {
            changingAccount = false;
            UpdateLabels();
        }
    }

    /// <summary>
    /// Fetches the master view and picks the game account. The previously selected id wins if that
    /// account is still available; otherwise the first available account is used. Example: saved id
    /// 7 is unavailable and the list is [7 unavailable, 9 available], so account 9 is selected.
    /// </summary>
    private async Task RefreshMaster()
    {
        masterView = await masterPortal.Call<MasterView>("/api/master/me");
        var selected = masterView.Accounts.FirstOrDefault(a => a.AccountId == prefs.SelectedAccountId && a.Available)
            ?? masterView.Accounts.FirstOrDefault(a => a.Available);
        // The old game session is cleared before selecting. If no account is available, or
        // selection throws, no stale token for the previous account survives.
        user = null;
        portal.Token = null;
        if (selected is not null)
        {
            await SelectOwnedAccount(selected);
        }
        // Refreshes the panels, the account list and all texts whether or not an account could be
        // selected.
        ShowProfile();
    }

    /// <summary>
    /// Exchanges the master session for a game-account session and makes it current. User and token
    /// are cleared before the server call, so a failed call leaves no session rather than the old
    /// one. On success the account id is persisted, and the game language is reconciled with the
    /// new account through `portal`.
    /// </summary>
    private async Task SelectOwnedAccount(GameAccount account)
    {
        // Any voice bridge created under the previous selection is torn down before switching.
        questVoice?.Dispose();
        questVoice = null;
        user = null;
        portal.Token = null;
        var session = await masterPortal.Call<Session>("/api/master/select", new { accountId = account.AccountId }, true);
        portal.Token = session.Token;
        user = session.User;
        prefs.SelectedAccountId = user.AccountId;
        prefs.Save();
        await SyncGameLanguage();
    }

    /// <summary>
    /// Assigning ItemsSource and SelectedValue raises SelectionChanged. The flag makes
    /// GameAccountChanged ignore these programmatic changes, and the finally block resets it even
    /// if binding throws.
    /// </summary>
    private void RenderAccounts()
    {
        renderingAccounts = true;
        try
        {
            GameAccounts.ItemsSource = masterView?.Accounts;
            GameAccounts.SelectedValue = prefs.SelectedAccountId;
        }
        finally
        {
            renderingAccounts = false;
        }
    }

    /// <summary>
    /// Handles a user pick in the account list. Re-renders, non-account items and re-picking the
    /// current account are ignored. While account changes are locked, the list is re-rendered,
    /// which snaps the visible selection back to the saved account.
    /// </summary>
    private async void GameAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        if (renderingAccounts || GameAccounts.SelectedItem is not GameAccount account || account.AccountId == user?.AccountId)
        {
            return;
        }
        if (AccountLocked)
        {
            RenderAccounts();
            return;
        }
        changingAccount = true;
        GameAccounts.IsEnabled = false;
        PlayButton.IsEnabled = false;
        AccountMessage.Text = "";
        try
        {
            // Unavailable accounts are still listed and selectable. Throwing the code lets
            // Friendly map it to the "unavailable, refresh the list" message.
            if (!account.Available)
            {
                throw new InvalidOperationException("account_unavailable");
            }
            await SelectOwnedAccount(account);
        }
        catch (Exception ex)
        {
            AccountMessage.Text = Friendly(ex);
        }
        finally
        {
            changingAccount = false;
            GameAccounts.IsEnabled = true;
            // ShowProfile re-renders the list from prefs.SelectedAccountId, which only changes on
            // success. A failed switch therefore reverts the visible selection, and Play is
            // re-enabled through Localize and UpdateLabels.
            ShowProfile();
        }
    }

    /// <summary>
    /// Reloads the master view. Because RefreshMaster reselects, this can switch to another account
    /// if the saved one has become unavailable.
    /// </summary>
    private async void RefreshAccounts(object sender, RoutedEventArgs e)
    {
        if (AccountLocked)
        {
            return;
        }
        changingAccount = true;
        RefreshAccountsButton.IsEnabled = false;
        AccountMessage.Text = "";
        try
        {
            await RefreshMaster();
        }
        catch (Exception ex)
        {
            AccountMessage.Text = Friendly(ex);
        }
        finally
        {
            changingAccount = false;
            RefreshAccountsButton.IsEnabled = true;
            UpdateLabels();
        }
    }

    /// <summary>
    /// Opens the account management page in the default browser through shell execution. A failure
    /// to start the browser is shown in the account message.
    /// </summary>
    private void ManageAccounts(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://portal.example/account/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AccountMessage.Text = Friendly(ex);
        }
    }

    /// <summary>
    /// Runs at the end of Localize, so it overrides ProfileRole, ProfileInfo and GameLoginHint that
    /// Localize set just before. The texts depend on whether a game account is selected.
    /// </summary>
    private void LocalizeAccounts()
    {
        MasterLoginNote.Text = T("Erste Anmeldung: Verwende deine bisherigen Zugangsdaten.", "First sign-in: use your existing credentials.");
        MasterLabel.Text = T("M A S T E R K O N T O", "M A S T E R   A C C O U N T");
        AccountsLabel.Text = T("DEINE SPIELACCOUNTS", "YOUR GAME ACCOUNTS");
        ManageAccountsButton.Content = T("Accounts verwalten ↗", "Manage accounts ↗");
        RefreshAccountsButton.Content = T("Liste aktualisieren", "Refresh list");
        ProfileName.Text = masterView?.Master.Username ?? "";
        ProfileRole.Text = T("Website & Launcher", "Website & launcher");
        ProfileInfo.Text = user is null
            ? T("Wähle einen verfügbaren Spielaccount.", "Choose an available game account.")
            : $"{user.Username} · {(user.IsGm ? "Game Master" : T("Spieler", "Player"))}";
        GameLoginHint.Text = user is null ? "" : T("Direkt ins Spiel · ohne erneute Anmeldung.", "Launch directly · no password re-entry.");
    }

    /// <summary>
    /// Only failures of the direct login matter here. An error is shown only if the window is not
    /// closing, this login is still the current one and a game is still tracked. A login replaced
    /// by a newer launch, or one disposed on game exit, is ignored.
    /// </summary>
    private async Task ObserveDirectLogin(DirectLogin login)
    {
        try
        {
            await login.Completion;
        }
        catch (Exception ex)
        {
            if (!closing && directLogin == login && ActiveGameAlive)
            {
                // Brings the window back while the game still runs. The tray icon stays visible
                // because ActiveGameAlive is still true.
                ShowLauncherAfterGame();
                // A cancellation from the login is reported as a sign-in timeout. Any other error
                // goes through Friendly.
                AccountMessage.Text = ex is OperationCanceledException
                    ? T("Anmeldung abgelaufen. Bitte das Spiel schließen und erneut starten.", "Sign-in timed out. Close the game and launch again.")
                    : Friendly(ex);
            }
        }
    }

    /// <summary>
    /// Reports only whether a Process object is held, not whether it has actually exited.
    /// GameExited clears it on the dispatcher.
    /// </summary>
    private bool ActiveGameAlive => activeGame is not null;

    /// <summary>
    /// Wires the debounced return: when the timer fires, it stops itself and shows the window once.
    /// The display-settings subscription is on a static event and is removed in DisposeGameSession.
    /// </summary>
    private void InitializeGameSession()
    {
        returnTimer.Tick += (_, _) =>
        {
            returnTimer.Stop();
            returnPending = false;
            ShowLauncherAfterGame();
        };
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
    }

    /// <summary>
    /// Display changes may be raised off the UI thread, so the handler is marshalled to the
    /// dispatcher. The timer is re-armed only when a return is already pending or during the
    /// 5-second window after game exit, so each change pushes the return back by another 900 ms.
    /// </summary>
    private void DisplayChanged(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (closing)
            {
                return;
            }
            if (returnPending || (!ActiveGameAlive && DateTime.UtcNow < recenterUntil))
            {
                returnPending = true;
                returnTimer.Stop();
                returnTimer.Start();
            }
        });
    }

    /// <summary>
    /// Captures the window size and monitor before hiding, because hiding detaches content and
    /// minimizes the window. The Exited handler is attached before EnableRaisingEvents, so the
    /// event cannot be raised before a handler exists.
    /// </summary>
    private void BeginGameSession(Process process)
    {
        gameWindowWidth = ActualWidth;
        gameWindowHeight = ActualHeight;
        gameMonitor = WinForms.Screen.FromHandle(new WindowInteropHelper(this).Handle).DeviceName;
        activeGame = process;
        process.Exited += GameExited;
        process.EnableRaisingEvents = true;
        HideForGame();
    }

    /// <summary>
    /// Process.Exited arrives on a worker thread, so the handler is marshalled. The sender check
    /// drops events from a process that is no longer the current one. Per-session bridges are
    /// disposed, and the return is scheduled through the timer rather than shown at once, so
    /// display changes in the next 5 seconds can delay it.
    /// </summary>
    private void GameExited(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (closing || sender != activeGame)
            {
                return;
            }
            activeGame!.Exited -= GameExited;
            activeGame.Dispose();
            activeGame = null;
            questVoice?.Dispose();
            questVoice = null;
            directLogin?.Dispose();
            directLogin = null;
            donationBridge?.Dispose();
            donationBridge = null;
            recenterUntil = DateTime.UtcNow.AddSeconds(5);
            returnPending = true;
            returnTimer.Stop();
            returnTimer.Start();
        });
    }

    /// <summary>
    /// Creates the tray icon once and reuses it afterwards. The icon is cloned because the stream
    /// and the loaded icon are disposed when the method ends. The clone stays in `trayImage` and is
    /// disposed in DisposeGameSession.
    /// </summary>
    private void EnsureTray()
    {
        if (gameTray is not null)
        {
            return;
        }
        var resource = Application.GetResourceStream(
            new Uri($"pack://application:,,,/{typeof(MainWindow).Assembly.GetName().Name};component/Assets/ElriTec.ico"));
        using var source = resource!.Stream;
        using var icon = new Drawing.Icon(source);
        trayImage = (Drawing.Icon)icon.Clone();
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add(T("Launcher öffnen", "Open launcher"), null, (_, _) => ShowLauncherAfterGame());
        menu.Items.Add(T("Launcher beenden (Sprachausgabe endet)", "Exit launcher (stops voice-over)"), null, (_, _) =>
        {
            // Setting the flag first makes WindowClosing close for real instead of hiding the
            // window again.
            forceLauncherExit = true;
            Close();
        });
        gameTray = new WinForms.NotifyIcon
        {
            Icon = trayImage,
            Text = "ElriTec",
            ContextMenuStrip = menu
        };
        gameTray.DoubleClick += (_, _) => ShowLauncherAfterGame();
    }

    /// <summary>
    /// Moves the launcher out of the way while the game runs. The status timer, animations and
    /// hardware rendering are stopped, and the content is detached, so the hidden window does no
    /// polling or rendering work.
    /// </summary>
    private void HideForGame()
    {
        timer.Stop();
        StopAmbientEffects();
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }
        // The ??= keeps the original content when this runs while the window is already hidden and
        // Content is already null.
        suspendedContent ??= Content;
        Content = null;
        WindowState = WindowState.Minimized;
        try
        {
            EnsureTray();
            gameTray!.Visible = true;
            Hide();
        }
        catch
        {
            Content = suspendedContent;
            suspendedContent = null;
            Show();
            WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// Used by the tray menu, the return timer and login failures. Content and rendering are
    /// restored, and the size is reset only after the game has exited. Centering is deferred to
    /// ContextIdle so the restored size and layout are applied before the native frame is measured.
    /// </summary>
    private void ShowLauncherAfterGame()
    {
        if (closing)
        {
            return;
        }
        WindowStartupLocation = WindowStartupLocation.Manual;
        if (suspendedContent is not null)
        {
            Content = suspendedContent;
            suspendedContent = null;
        }
        Show();
        WindowState = WindowState.Normal;
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.Default;
        }
        if (!ActiveGameAlive)
        {
            Width = gameWindowWidth;
            Height = gameWindowHeight;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            if (!closing && IsVisible)
            {
                UpdateLayout();
                CenterOnGameMonitor();
                Activate();
            }
        }));
        if (gameTray is not null)
        {
            // The tray icon stays while a game is tracked, so the window can be hidden and
            // restored again.
            gameTray.Visible = ActiveGameAlive;
        }
        // Polling, animations and the status refresh resume only after the game has exited.
        // Reopening from the tray mid-game keeps them stopped.
        if (!ActiveGameAlive)
        {
            timer.Start();
            StartAmbientEffects();
            InstallStatus.Text = T("Spiel beendet. Willkommen zurück!", "Game closed. Welcome back!");
            _ = RefreshStatus();
        }
    }

    /// <summary>
    /// Looks up the saved monitor by device name and falls back to the window's current screen if
    /// that monitor is gone. The native frame and the working area are both in device pixels, so
    /// LauncherPlacement.Center receives consistent units. If the frame cannot be read, the window
    /// stays where it is.
    /// </summary>
    private void CenterOnGameMonitor()
    {
        var screen = WinForms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == gameMonitor)
            ?? WinForms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
        var hwnd = new WindowInteropHelper(this).Handle;
        if (!GetWindowRect(hwnd, out var frame))
        {
            return;
        }
        var area = screen.WorkingArea;
        var (x, y) = LauncherPlacement.Center(
            area.Left,
            area.Top,
            area.Width,
            area.Height,
            frame.Right - frame.Left,
            frame.Bottom - frame.Top);
        // Only the computed x and y are passed; the width and height arguments are zero.
        SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, 0x0004 | 0x0010 | 0x0001);
    }

    /// <summary>
    /// Stops each stored clock, then applies null animations so the scale and opacity properties
    /// drop back to their base values.
    /// </summary>
    private void StopAmbientEffects()
    {
        foreach (var clock in ambientClocks)
        {
            clock.Controller?.Stop();
        }
        ambientClocks.Clear();
        WorldScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        WorldScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        foreach (UIElement particle in Particles.Children)
        {
            particle.BeginAnimation(UIElement.OpacityProperty, null);
        }
    }

    /// <summary>
    /// Calls StopAmbientEffects first so repeated starts never stack clocks. The world scale swings
    /// between 1.015 and 1.045 over 24 seconds each way, capped at 20 fps, with one clock driving X
    /// and Y for uniform scaling. Each particle fades between 0.1 and 0.65 opacity over 5 seconds,
    /// capped at 15 fps.
    /// </summary>
    private void StartAmbientEffects()
    {
        StopAmbientEffects();
        var worldMotion = new System.Windows.Media.Animation.DoubleAnimation(1.015, 1.045, TimeSpan.FromSeconds(24))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(worldMotion, 20);
        // CreateClock(true) gives the clock a controllable root, which is what makes Controller
        // non-null for StopAmbientEffects.
        var worldClock = (System.Windows.Media.Animation.AnimationClock)worldMotion.CreateClock(true);
        ambientClocks.Add(worldClock);
        WorldScale.ApplyAnimationClock(System.Windows.Media.ScaleTransform.ScaleXProperty, worldClock);
        WorldScale.ApplyAnimationClock(System.Windows.Media.ScaleTransform.ScaleYProperty, worldClock);

        foreach (UIElement particle in Particles.Children)
        {
            var motion = new System.Windows.Media.Animation.DoubleAnimation(0.1, 0.65, TimeSpan.FromSeconds(5))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(motion, 15);
            var clock = (System.Windows.Media.Animation.AnimationClock)motion.CreateClock(true);
            ambientClocks.Add(clock);
            particle.ApplyAnimationClock(UIElement.OpacityProperty, clock);
        }
    }

    /// <summary>
    /// Called from WindowClosing once close proceeds. It releases the process handle and detaches
    /// the handler but does not terminate the game. The voice bridge is disposed separately by the
    /// caller.
    /// </summary>
    private void DisposeGameSession()
    {
        donationBridge?.Dispose();
        donationBridge = null;
        directLogin?.Dispose();
        directLogin = null;
        // SystemEvents is static, so the handler is removed here; otherwise the event would keep
        // referencing this window.
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        returnTimer.Stop();
        StopAmbientEffects();
        if (activeGame is not null)
        {
            activeGame.Exited -= GameExited;
            activeGame.Dispose();
            activeGame = null;
        }
        if (gameTray is not null)
        {
            gameTray.Visible = false;
            gameTray.ContextMenuStrip?.Dispose();
            gameTray.Dispose();
            gameTray = null;
        }
        trayImage?.Dispose();
    }

    /// <summary>
    /// Settable from outside the window. While true, automatic update checks are skipped, Play is
    /// refused with a retry hint, and the idle update text reports a restored previous version.
    /// </summary>
    public bool UpdateRecovered { get; set; }

    /// <summary>
    /// Play is enabled with a master session even when no game account is selected; PlayOrInstall
    /// handles that case. The label follows a priority order: pending update, then discovery, then
    /// (while busy) whatever a running operation last wrote, then failed discovery without a
    /// manifest, then install or play.
    /// </summary>
    private void UpdatePlayButton()
    {
        PlayButton.IsEnabled = HasMasterSession && !busy && !discovering && !changingAccount;
        PlayHint.Text = HasMasterSession
            ? T("Alpha-Test · Bestehender Account erforderlich", "Alpha test · Existing account required")
            : T("Bitte zuerst mit deinem Masterkonto anmelden", "Sign in to your master account first");
        if (launcherUpdate is not null || updateState == "downloading")
        {
            PlayButton.Content = "Update";
        }
        else if (discovering)
        {
            PlayButton.Content = T("PRÜFEN …", "CHECKING …");
        }
        else if (busy)
        {
            return;
        }
        else if (discoveryFailed && manifest is null)
        {
            PlayButton.Content = T("ERNEUT PRÜFEN  ↻", "CHECK AGAIN  ↻");
        }
        else
        {
            PlayButton.Content = installed ? T("SPIELEN  →", "PLAY  →") : T("INSTALLIEREN  ↓", "INSTALL  ↓");
        }
    }

    /// <summary>
    /// Central refresh of the update controls and status, called after most state changes. The
    /// update status is mirrored into InstallStatus only while a launch waits on the update check,
    /// or while a check runs with nothing else busy. The bar is indeterminate only during
    /// "checking", and shows the percentage while downloading.
    /// </summary>
    private void UpdateLabels()
    {
        VersionText.Text = $"ALPHA {SelfUpdater.CurrentVersion}";
        LauncherUpdateCheck.Content = updateChecking
            ? T("Updateprüfung abbrechen", "Cancel update check")
            : T("Launcher-Updates prüfen", "Check launcher updates");
        LauncherUpdateButton.Content = T("Aktualisieren & neu starten", "Update & restart");
        LauncherUpdateButton.Visibility = launcherUpdate is not null ? Visibility.Visible : Visibility.Collapsed;
        LauncherUpdateButton.IsEnabled = HasMasterSession && !changingAccount && !busy && !updateChecking;
        // The check button stays enabled during a check because clicking it then cancels the
        // check.
        LauncherUpdateCheck.IsEnabled = !closing;
        UpdatePlayButton();
        LauncherUpdateStatus.Text = updateState switch
        {
            "checking" => T("Launcher-Update wird geprüft …", "Checking launcher updates …"),
            "downloading" => T("Launcher-Update wird geladen · ", "Downloading launcher update · ") + $"{updatePercent}%",
            "ready" => T("Neue Launcher-Version ", "New launcher version ") + launcherUpdate?.Release.Version +
                T(" bereit.", " ready."),
            "current" => T("Launcher ist aktuell.", "Launcher is up to date."),
            "failed" => T("Updateprüfung fehlgeschlagen. Später erneut versuchen.", "Update check failed. Try again later."),
            "timeout" => T("Updateserver antwortet nicht rechtzeitig. Bitte erneut prüfen.", "Update server timed out. Please check again."),
            "cancelled" => T("Updateprüfung abgebrochen. Du kannst sie erneut starten.", "Update check cancelled. You can start it again."),
            "install_failed" => T("Update nicht gestartet. Prüfe die Schreibrechte im Launcher-Ordner.", "Update did not start. Check write access to the launcher folder."),
            "busy" => T("Bitte den laufenden Vorgang zuerst beenden.", "Please finish the current operation first."),
            _ => UpdateRecovered
                ? T("Die vorherige Launcher-Version wurde wiederhergestellt.", "The previous launcher version was restored.")
                : T("Launcher-Updates werden automatisch geprüft.", "Launcher updates are checked automatically."),
        };
        if (waitingForLauncherUpdate || (!busy && updateChecking))
        {
            InstallStatus.Text = LauncherUpdateStatus.Text;
            DownloadProgress.IsIndeterminate = updateChecking && updateState == "checking";
            if (updateState == "downloading")
            {
                DownloadProgress.Value = updatePercent;
            }
        }
        else if (!updateChecking)
        {
            DownloadProgress.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// Coalesces callers. If a check is running, it is awaited first. A normal caller accepts that
    /// result, while a fresh caller (the launch path) starts another check unless the awaited one
    /// produced an update. Once an update is prepared, no more checks start.
    /// </summary>
    private async Task CheckLauncherUpdate(bool fresh = false)
    {
        if (closing || launcherUpdate is not null)
        {
            return;
        }
        var current = updateCheckTask;
        if (current is not null && !current.IsCompleted)
        {
            await current;
            if (!fresh || closing || launcherUpdate is not null)
            {
                return;
            }
        }
        updateCheckTask = current = CheckLauncherUpdateCore();
        await current;
    }

    /// <summary>
    /// Runs one check with a cancellation source linked to the window lifetime, so either the
    /// cancel button or closing stops it. Every outcome becomes an `updateState` value.
    /// `updateCheckCancellation` is nulled in finally, before the using-declared source is disposed
    /// at method exit.
    /// </summary>
    private async Task CheckLauncherUpdateCore()
    {
        var generation = ++updateGeneration;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
        updateCheckCancellation = cancellation;
        updateChecking = true;
        updateState = "checking";
        UpdateLabels();
        // The next automatic check is scheduled when the check starts, so failed and cancelled
        // checks also wait 15 minutes before the timer retries.
        nextUpdateCheck = DateTime.UtcNow.AddMinutes(15);
        try
        {
            // The Progress<int> is created on the UI thread, so its callbacks post back there. A
            // report can arrive after the check has finished, or come from an older generation;
            // both cases are dropped by the guard.
            launcherUpdate = await SelfUpdater.Prepare(portal, new Progress<int>(p =>
            {
                if (closing || !updateChecking || generation != updateGeneration)
                {
                    return;
                }
                updateState = "downloading";
                updatePercent = p;
                UpdateLabels();
            }), cancellation.Token);
            // A null result means no newer version, so the state is "current"; otherwise the
            // prepared update is ready to install.
            updateState = launcherUpdate is null ? "current" : "ready";
        }
        catch (OperationCanceledException)
        {
            updateState = "cancelled";
        }
        catch (TimeoutException)
        {
            updateState = "timeout";
        }
        catch
        {
            updateState = "failed";
        }
        finally
        {
            updateChecking = false;
            updateCheckCancellation = null;
            if (!closing)
            {
                UpdateLabels();
                // With no other operation running, the main status line shows the final update
                // result too.
                if (!busy)
                {
                    InstallStatus.Text = LauncherUpdateStatus.Text;
                }
            }
        }
    }

    /// <summary>
    /// The same button starts a check or, while one runs, cancels it.
    /// </summary>
    private async void CheckLauncherUpdateClicked(object sender, RoutedEventArgs e)
    {
        if (updateChecking)
        {
            updateCheckCancellation?.Cancel();
            return;
        }
        await CheckLauncherUpdate();
    }

    private async void ApplyLauncherUpdate(object sender, RoutedEventArgs e)
    {
        await RestartLauncherUpdate();
    }

    /// <summary>
    /// Requires a prepared update, a master session and no account change in progress. It is
    /// refused while a game is tracked, and reports "busy" while another operation runs. `busy` is
    /// cleared before Close so WindowClosing does not treat the restart as a running operation and
    /// refuse to close.
    /// </summary>
    private async Task RestartLauncherUpdate()
    {
        if (launcherUpdate is null || closing || !HasMasterSession || changingAccount)
        {
            return;
        }
        if (ActiveGameAlive)
        {
            InstallStatus.Text = T("Bitte das Spiel vor dem Launcher-Update schließen.", "Close the game before updating the launcher.");
            return;
        }
        if (busy)
        {
            updateState = "busy";
            UpdateLabels();
            return;
        }
        busy = true;
        LauncherUpdateButton.IsEnabled = false;
        try
        {
            await SelfUpdater.Begin(launcherUpdate);
            busy = false;
            Close();
        }
        catch
        {
            busy = false;
            updateState = "install_failed";
            UpdateLabels();
        }
    }

    /// <summary>
    /// Gate in front of every install or launch; it returns true only when the fresh update check
    /// ends as "current" and the manifest was fetched. Setting `waitingForLauncherUpdate` makes
    /// UpdateLabels mirror the check into InstallStatus, and lets WindowClosing close despite
    /// `busy`. Failed, timed-out or cancelled checks block play and show their status text.
    /// </summary>
    private async Task<bool> PrepareLauncherForPlay()
    {
        busy = true;
        waitingForLauncherUpdate = true;
        PlayButton.IsEnabled = false;
        PlayButton.Content = T("PRÜFEN …", "CHECKING …");
        InstallStatus.Text = T("Launcher-Updates werden vor dem Start geprüft …", "Checking launcher updates before launch …");
        try
        {
            // After a recovered update, play is refused until the user retries the update from the
            // settings.
            if (UpdateRecovered)
            {
                InstallStatus.Text = T(
                    "Das letzte Launcher-Update ist fehlgeschlagen. Bitte unter Installation & Sprache erneut aktualisieren.",
                    "The last launcher update failed. Retry the update under Installation & language.");
                return false;
            }
            await CheckLauncherUpdate(true);
            if (closing)
            {
                return false;
            }
            if (launcherUpdate is not null)
            {
                InstallStatus.Text = T("Launcher wird aktualisiert und neu gestartet. Danach kannst du spielen.", "Updating and restarting the launcher. You can play afterwards.");
                // `busy` is cleared first so RestartLauncherUpdate's own busy guard does not
                // reject the restart. Play then returns false because the launcher is about to
                // close.
                busy = false;
                await RestartLauncherUpdate();
                return false;
            }
            if (updateState != "current")
            {
                InstallStatus.Text = LauncherUpdateStatus.Text;
                return false;
            }
            InstallStatus.Text = T("Spieldateien werden geprüft und aktualisiert …", "Checking and updating game files …");
            // The fetch uses the lifetime token, so closing the window aborts it.
            manifest = await portal.GetManifest(updateLifetime.Token);
            return true;
        }
        catch (Exception ex)
        {
            if (!closing)
            {
                InstallStatus.Text = Friendly(ex);
            }
            return false;
        }
        finally
        {
            // Runs on every path, including the early returns above, so flags and labels never
            // stay in the checking state.
            busy = false;
            waitingForLauncherUpdate = false;
            if (!closing)
            {
                UpdateLabels();
            }
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so these are ready when the constructor
    /// uses them.
    /// </summary>
    private readonly Preferences prefs = Preferences.Load();
    /// <summary>
    /// Carries the selected game account's session. It is also passed to the updater, installer,
    /// language packs and bridges.
    /// </summary>
    private readonly Portal portal = new();
    /// <summary>
    /// Polls the server status every 40 seconds and gives automatic update checks a chance to run
    /// when due.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(40) };

    /// <summary>
    /// Normalizes any game language other than "de" or "en" to "en" in memory; it is not saved
    /// here. On each timer tick the status is refreshed, then a fire-and-forget update check runs
    /// if due and no recovered update is pending.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        InitializeGameSession();
        
        if (prefs.GameLanguage != "de" && prefs.GameLanguage != "en")
        {
            prefs.GameLanguage = "en";
        }
        
        Localize();
        timer.Tick += async (_, _) => 
        { 
            await RefreshStatus();
            if (DateTime.UtcNow >= nextUpdateCheck && !UpdateRecovered)
            {
                _ = CheckLauncherUpdate(); 
            }
        };
    }

    /// <summary>
    /// Guarded so a repeated Loaded does not add particles or rerun startup. The fixed seed places
    /// the 14 dots identically on every run. Sizes cycle 1, 2, 3 px, x falls in 30–829 and y in
    /// 100–539. The master session is restored before discovery, so SyncGameLanguage can adopt the
    /// account's language before Discover applies language packs.
    /// </summary>
    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (windowInitialized)
        {
            return;
        }
        windowInitialized = true;
        var rng = new Random(16);
        for (var i = 0; i < 14; i++)
        {
            var d = new System.Windows.Shapes.Ellipse
            {
                Width = i % 3 + 1,
                Height = i % 3 + 1,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 213, 148)),
                Opacity = .5,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(d, rng.Next(30, 830));
            Canvas.SetTop(d, rng.Next(100, 540));
            Particles.Children.Add(d);
        }
        StartAmbientEffects();
        // Shortcut repair and the first update check run without being awaited, so neither delays
        // sign-in or discovery.
        _ = RepairDesktopShortcut();
        if (!UpdateRecovered)
        {
            _ = CheckLauncherUpdate();
        }
        await RestoreMaster();
        await Discover();
        await RefreshStatus();
        // The timer starts only after the first status refresh, so startup and the timer do not
        // poll at the same time.
        timer.Start();
        if (UpdateRecovered)
        {
            UpdateLabels();
        }
    }

    /// <summary>
    /// The second argument is true only until a shortcut has been created once. Creation is then
    /// recorded in the preferences, so later runs only check the shortcut.
    /// </summary>
    private async Task RepairDesktopShortcut()
    {
        try
        {
            var created = await WindowsInstallation.CheckDesktopShortcutAsync(
                Environment.ProcessPath,
                !prefs.DesktopShortcutCreated);
            if (created && !prefs.DesktopShortcutCreated)
            {
                prefs.DesktopShortcutCreated = true;
                prefs.Save();
            }
        }
        catch
        {
            // Shortcut maintenance must never block launcher startup or play.
        }
    }

    /// <summary>
    /// Fetches the manifest and checks the client executable's hash in the configured folder.
    /// Single throws if the entry is missing or duplicated, and that ends as a discovery failure.
    /// If the client is installed and not running, connection files and the language pack are
    /// brought up to date. A failure after the fetch leaves `manifest` set, so Play does not show
    /// "check again".
    /// </summary>
    private async Task Discover()
    {
        if (discovering)
        {
            return;
        }
        discovering = true;
        UpdatePlayButton();
        try
        {
            manifest = await portal.GetManifest();
            var exe = manifest.Files.Single(f => f.Path == "ElriTec-Client.exe");
            installed = await Installer.HashMatches(Path.Combine(prefs.Folder, exe.Path), exe.Sha256);
            if (!installed)
            {
                // Fallback location relative to the launcher. With a base directory X\a\b\, the
                // two ".." segments resolve to X, and the candidate becomes X\client\ followed by
                // the folder name.
                var candidate = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "client", "ElriTec-2025"));
                if (await Installer.HashMatches(Path.Combine(candidate, exe.Path), exe.Sha256))
                {
                    prefs.Folder = candidate;
                    // An adopted existing client counts as already having graphics settings, so no
                    // setup dialog is forced on first play.
                    prefs.GraphicsConfigured = true;
                    prefs.Save();
                    installed = true;
                }
            }
            if (installed && !LanguagePacks.GameRunning())
            {
                await new Installer(portal).UpdateConnectionFiles(manifest, prefs.Folder);
                await LanguagePacks.Apply(portal, manifest, prefs.Folder, prefs.GameLanguage, CancellationToken.None, Progress());
            }
            Ready();
        }
        catch
        {
            InstallStatus.Text = T("Downloadserver wird vorbereitet. Erneut versuchen ist möglich.", "Download server is being prepared. You can retry shortly.");
            discoveryFailed = true;
        }
        finally
        {
            discovering = false;
            UpdatePlayButton();
        }
    }

    /// <summary>
    /// The `checking` flag stops overlapping polls from the timer, startup and the language toggle.
    /// Both answers and errors set the text and dot color, and errors fall back to gray.
    /// </summary>
    private async Task RefreshStatus()
    {
        if (checking || closing)
        {
            return;
        }
        checking = true;
        try
        {
            var status = await portal.Call<ServerStatus>("/api/status");
            OnlineText.Text = status.Online ? T("Testserver online", "Test server online") : T("Testserver nicht erreichbar", "Test server unavailable");
            OnlineDot.Fill = new System.Windows.Media.SolidColorBrush(status.Online ? System.Windows.Media.Color.FromRgb(107, 210, 168) : System.Windows.Media.Color.FromRgb(205, 163, 106));
        }
        catch
        {
            OnlineText.Text = T("Serverstatus nicht erreichbar", "Server status unavailable");
            OnlineDot.Fill = System.Windows.Media.Brushes.Gray;
        }
        finally
        {
            checking = false;
        }
    }

    /// <summary>
    /// UI language, kept in prefs.Language. It is separate from prefs.GameLanguage, which controls
    /// the installed language pack.
    /// </summary>
    private bool De => prefs.Language == "de";
    private string T(string de, string en) => De ? de : en;

    /// <summary>
    /// Rewrites every visible text in the current UI language. LocalizeAccounts runs last and
    /// overrides the profile texts set here. Ready is skipped while busy so a running operation's
    /// status and progress are not overwritten.
    /// </summary>
    private void Localize()
    {
        UpdateLabels();
        LanguageButton.Content = De ? "DE  /  en" : "de  /  EN";
        HeroEyebrow.Text = T("EINE NEUE REISE BEGINNT", "A NEW JOURNEY BEGINS");
        HeroTitle.Text = "";
        HeroDescription.Text = T("Vertraute Welten. Neue Geschichten.\nDein nächstes Kapitel wartet.", "Familiar worlds. New stories.\nYour next chapter awaits.");
        AuthTitle.Text = T("Willkommen zurück.", "Welcome home.");
        AuthSubtitle.TextWrapping = TextWrapping.Wrap;
        AuthSubtitle.Text = T("Dein Masterkonto. Deine Spielaccounts.", "Your master account. Your game accounts.");
        UsernameLabel.Text = T("BENUTZERNAME", "USERNAME");
        PasswordLabel.Text = T("PASSWORT", "PASSWORD");
        RememberMe.Content = T("Angemeldet bleiben", "Remember me");
        AuthButton.Content = T("Anmelden  →", "Sign in  →");
        SwitchAuthButton.Content = T("Registrierung öffnet später", "Registration opens later");
        SwitchAuthButton.IsEnabled = false;
        CardOneEyebrow.Text = T("DEIN ERSTES KAPITEL", "YOUR FIRST CHAPTER");
        CardOneTitle.Text = T("Gemeinsam beginnt es.", "It begins together.");
        CardOneBody.Text = T("Unser Testteam erkundet eine neue Welt.", "Our test team is exploring a new world.");
        CardTwoEyebrow.Text = T("DIE REISE WIRD VORBEREITET", "THE JOURNEY IS TAKING SHAPE");
        CardTwoTitle.Text = T("Bald deine Geschichte.", "Soon, your story.");
        CardTwoBody.Text = T("Neue Accounts sind aktuell gesperrt.", "New account registration is currently closed.");
        ProfileRole.Text = user?.IsGm == true ? "Game Master" : T("Abenteurer", "Adventurer");
        ProfileInfo.Text = T("Dein Account ist bereit. Wir sehen uns in Rune-Midgard.", "Your account is ready. See you in Rune-Midgard.");
        GameLoginHint.Text = T("Im Spiel meldest du dich noch einmal mit denselben Zugangsdaten an.", "Sign in again inside the game using the same credentials.");
        LogoutButton.Content = T("Abmelden", "Sign out");
        SettingsButton.Content = T("Installation & Sprache", "Installation & language");
        CancelButton.Content = T("Download pausieren", "Pause download");
        PlayHint.Text = T("Alpha-Test · Bestehender Account erforderlich", "Alpha test · Existing account required");
        SettingsTitle.Text = T("Deine Installation", "Your installation");
        FolderLabel.Text = T("INSTALLATIONSORDNER", "INSTALLATION FOLDER");
        FolderPath.Text = prefs.Folder;
        BrowseButton.Content = T("Ordner wählen", "Choose folder");
        ExistingButton.Content = T("Vorhandenen Client wählen", "Use existing client");
        GameLanguageLabel.Text = T("SPRACHE IM SPIEL", "GAME LANGUAGE");
        EnglishLabel.Text = "English" + (prefs.GameLanguage == "en" ? "  ✓" : "");
        EnglishDescription.Text = T("Englische Basis · Menüs und Spieltexte", "English base · interface and game text");
        GermanLabel.Text = "Deutsch" + (prefs.GameLanguage == "de" ? "  ✓" : "");
        GermanDescription.Text = T("Teilübersetzung · erste Meldungen, Menüs und Syvora-Guide. Weitere Spieltexte bleiben Englisch.", "Partial translation · initial messages, menus and Syvora Guide. Other game text remains English.");
        SettingsNote.Text = T("Sprachwechsel bei geschlossenem Spiel. Deine Auswahl wird beim Anmelden mit dem Account synchronisiert. Registrierung geschlossen.", "Change language with the game closed. Your choice syncs with your account at sign-in. Registration closed.");
        VerifyButton.Content = T("Dateien prüfen", "Verify files");
        GraphicsButton.Content = T("Grafikeinstellungen", "Graphics setup");
        DoneButton.Content = T("Fertig", "Done");
        LocalizeAccounts();
        if (!busy)
        {
            Ready();
        }
    }

    /// <summary>
    /// Idle status: the folder, the play label, a "ready" or size hint with the game language, and
    /// a progress bar at 100 when installed or 0 otherwise.
    /// </summary>
    private void Ready()
    {
        FolderPath.Text = prefs.Folder;
        UpdatePlayButton();
        var language = prefs.GameLanguage == "de" ? T("Deutsch · Teilübersetzung", "German · partial translation") : "English";
        InstallStatus.Text = installed ? T("Spielbereit · ", "Ready · ") + language : language + T(" · ca. 4 GB · 9 GB Speicher empfohlen", " · approx. 4 GB · 9 GB disk space recommended");
        DownloadProgress.Value = installed ? 100 : 0;
    }

    /// <summary>
    /// Needs a selected account because the call uses the game session in `portal`. A pending local
    /// choice is pushed to the server and the pending flag cleared. Otherwise the server's language
    /// is validated and adopted, so the account's language wins unless the user changed it locally.
    /// </summary>
    private async Task SyncGameLanguage()
    {
        if (user is null)
        {
            return;
        }
        if (prefs.PendingGameLanguage)
        {
            await portal.Call<LanguagePreference>("/api/language", new { language = prefs.GameLanguage }, true);
            prefs.PendingGameLanguage = false;
        }
        else
        {
            LanguagePacks.ValidateLanguage(user.GameLanguage);
            prefs.GameLanguage = user.GameLanguage;
        }
        prefs.Save();
    }

    /// <summary>
    /// The choice comes from the clicked button's Tag and is validated first. It is saved with the
    /// pending flag before anything else, so it survives failures and is pushed at the next sync.
    /// The pack is applied only when a client is installed, and the manifest is fetched lazily.
    /// </summary>
    private async void SelectGameLanguage(object sender, RoutedEventArgs e)
    {
        if (busy || discovering)
        {
            return;
        }
        if (LanguagePacks.GameRunning())
        {
            MessageBox.Show(this, Friendly(new IOException("game_running")));
            return;
        }
        var language = (string)((Button)sender).Tag;
        LanguagePacks.ValidateLanguage(language);
        prefs.GameLanguage = language;
        prefs.PendingGameLanguage = true;
        prefs.Save();
        Localize();
        await Run(async ct =>
        {
            if (installed)
            {
                manifest ??= await portal.GetManifest(ct);
                await LanguagePacks.Apply(portal, manifest, prefs.Folder, language, ct);
            }
            await SyncGameLanguage();
        });
    }

    /// <summary>
    /// Shows either the sign-in panel or the profile panel depending on whether a master view is
    /// loaded, then refreshes the list and texts.
    /// </summary>
    private void ShowProfile()
    {
        AuthPanel.Visibility = masterView is null ? Visibility.Visible : Visibility.Collapsed;
        ProfilePanel.Visibility = masterView is null ? Visibility.Collapsed : Visibility.Visible;
        RenderAccounts();
        Localize();
    }

    /// <summary>
    /// The password box is cleared only after the server accepted the login. Without "Remember me",
    /// null is saved, which erases any previously remembered token. Errors go to both message
    /// fields because either panel may be the visible one.
    /// </summary>
    private async void Authenticate(object sender, RoutedEventArgs e)
    {
        if (AccountLocked)
        {
            return;
        }
        changingAccount = true;
        AuthButton.IsEnabled = false;
        AuthMessage.Text = "";
        try
        {
            var session = await masterPortal.Call<MasterLogin>("/api/master/login", new { Username = Username.Text.Trim(), Password = Password.Password }, true);
            Password.Clear();
            masterPortal.Token = session.Token;
            Preferences.SaveMasterToken(RememberMe.IsChecked == true ? session.Token : null);
            await RefreshMaster();
        }
        catch (Exception ex)
        {
            AuthMessage.Text = Friendly(ex);
            AccountMessage.Text = Friendly(ex);
        }
        finally
        {
            changingAccount = false;
            AuthButton.IsEnabled = true;
            UpdateLabels();
        }
    }

    /// <summary>
    /// Enter submits only while the button is enabled, which is false during a sign-in in flight.
    /// </summary>
    private void PasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && AuthButton.IsEnabled)
        {
            Authenticate(sender, e);
        }
    }


    private void SwitchAuth(object sender, RoutedEventArgs e)
    {
        AuthMessage.Text = T("Die Registrierung ist noch geschlossen.", "Registration is currently closed.");
    }
    /// <summary>
    /// A "session_expired" answer counts as logged out, since the session is already gone. Any
    /// other error keeps all local state and resets `changingAccount` by hand, as there is no
    /// finally block. The voice bridge is disposed before the call on every path.
    /// </summary>
    private async void Logout(object sender, RoutedEventArgs e)
    {
        if (AccountLocked)
        {
            return;
        }
        changingAccount = true;
        questVoice?.Dispose();
        questVoice = null;
        try
        {
            await masterPortal.Call<System.Text.Json.JsonElement>("/api/master/logout", null, true);
        }
        catch (Exception ex) when (ex.Message != "session_expired")
        {
            AccountMessage.Text = Friendly(ex);
            changingAccount = false;
            return;
        }
        masterPortal.Token = null;
        masterView = null;
        portal.Token = null;
        user = null;
        Preferences.SaveMasterToken(null);
        // Both remembered tokens are erased, so the next start shows the sign-in form.
        Preferences.SaveToken(null);
        changingAccount = false;
        ShowProfile();
    }

    /// <summary>
    /// Switches only the UI language. The status is refetched so its text is rendered again in the
    /// new language.
    /// </summary>
    private void ToggleLanguage(object sender, RoutedEventArgs e)
    {
        prefs.Language = De ? "en" : "de";
        prefs.Save();
        Localize();
        _ = RefreshStatus();
    }

    /// <summary>
    /// Walks up from the clicked element, through visual parents or logical parents for non-visual
    /// content. A click anywhere inside a button returns early, so buttons keep working. DragMove
    /// is called only for a pressed left button.
    /// </summary>
    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        for (DependencyObject? parent = e.OriginalSource as DependencyObject; parent is not null;
             parent = parent is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(parent) : LogicalTreeHelper.GetParent(parent))
        {
            if (parent is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }
        }
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Decides between three outcomes. With a tracked game and no forced exit, the window hides to
    /// the tray. With an operation running that is not the pre-play update wait, it cancels that
    /// operation and refuses, so the user closes again later. Otherwise `closing` is set before
    /// teardown, so late callbacks skip UI work and pending update work is cancelled.
    /// </summary>
    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        if (ActiveGameAlive && !forceLauncherExit)
        {
            e.Cancel = true;
            HideForGame();
            return;
        }
        if (busy && !waitingForLauncherUpdate)
        {
            operation?.Cancel();
            e.Cancel = true;
            InstallStatus.Text = T("Vorgang wird beendet. Danach kannst du schließen.", "Stopping operation. You can close the launcher shortly.");
            return;
        }
        closing = true;
        DisposeGameSession();
        questVoice?.Dispose();
        timer.Stop();
        updateLifetime.Cancel();
        portal.Dispose();
        masterPortal.Dispose();
    }

    /// <summary>
    /// Refreshes the update labels and folder path before showing the overlay, so it opens with
    /// current values.
    /// </summary>
    private void OpenSettings(object sender, RoutedEventArgs e)
    {
        UpdateLabels();
        FolderPath.Text = prefs.Folder;
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    private void CloseSettings(object sender, RoutedEventArgs e) => SettingsOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Only affects actions started through Run; the launch sequence has no cancellation source.
    /// </summary>
    private void CancelDownload(object sender, RoutedEventArgs e) => operation?.Cancel();

    /// <summary>
    /// Accepts only an empty folder; existing clients go through UseExisting instead. Choosing a
    /// folder resets `installed` and the graphics flag, so the next Play installs there and opens
    /// graphics setup.
    /// </summary>
    private void BrowseFolder(object sender, RoutedEventArgs e)
    {
        if (busy || discovering)
        {
            return;
        }
        var dialog = new OpenFolderDialog { Title = T("Leeren Installationsordner wählen", "Choose an empty installation folder") };
        if (dialog.ShowDialog(this) == true)
        {
            if (Directory.EnumerateFileSystemEntries(dialog.FolderName).Any())
            {
                MessageBox.Show(this, T(
                    "Bitte einen leeren Ordner wählen. Vorhandene Clients über die andere Schaltfläche auswählen.",
                    "Choose an empty folder. Use the other button for existing clients."));
                return;
            }
            prefs.Folder = dialog.FolderName;
            prefs.GraphicsConfigured = false;
            prefs.Save();
            installed = false;
            Ready();
        }
    }

    /// <summary>
    /// The selected executable must match the manifest's hash, otherwise "client_version" is
    /// reported as a verification failure. Connection files, the language pack and a verification
    /// pass all run before the folder is adopted. A failure anywhere leaves the previous folder in
    /// place, reported by Run.
    /// </summary>
    private async void UseExisting(object sender, RoutedEventArgs e)
    {
        if (busy || discovering)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = T("ElriTec-Client.exe auswählen", "Select ElriTec-Client.exe"),
            Filter = "ElriTec Client|ElriTec-Client.exe"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await Run(async ct =>
        {
            manifest ??= await portal.GetManifest(ct);
            if (!await Installer.HashMatches(dialog.FileName, manifest.Files.Single(f => f.Path == "ElriTec-Client.exe").Sha256, ct))
            {
                throw new InvalidDataException("client_version");
            }
            await new Installer(portal).UpdateConnectionFiles(manifest, Path.GetDirectoryName(dialog.FileName)!, ct);
            var localized = await LanguagePacks.Apply(portal, manifest, Path.GetDirectoryName(dialog.FileName)!, prefs.GameLanguage, ct);
            // Verifies against the manifest returned by LanguagePacks.Apply, so localized files
            // are checked as localized rather than against the base files.
            await new Installer(portal).Verify(localized, Path.GetDirectoryName(dialog.FileName)!, Progress(), ct);
            prefs.Folder = Path.GetDirectoryName(dialog.FileName)!;
            prefs.GraphicsConfigured = true;
            prefs.Save();
            installed = true;
        });
    }

    /// <summary>
    /// Run's own guard rejects the call while busy or discovering. On success the folder counts as
    /// installed.
    /// </summary>
    private async void VerifyFiles(object sender, RoutedEventArgs e)
    {
        await Run(async ct =>
        {
            manifest ??= await portal.GetManifest(ct);
            await new Installer(portal).UpdateConnectionFiles(manifest, prefs.Folder, ct);
            var localized = await LanguagePacks.Apply(portal, manifest, prefs.Folder, prefs.GameLanguage, ct);
            await new Installer(portal).Verify(localized, prefs.Folder, Progress(), ct);
            installed = true;
        });
    }

    private void OpenGraphics(object sender, RoutedEventArgs e)
    {
        if (busy || discovering)
        {
            return;
        }
        try
        {
            StartGraphics();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Friendly(ex));
        }
    }

    /// <summary>
    /// A missing setup executable throws "not_installed", which Friendly maps to the install hint.
    /// The graphics flag is saved as soon as the setup program starts, not when the user saves
    /// settings there.
    /// </summary>
    private void StartGraphics()
    {
        var exe = Path.Combine(prefs.Folder, "opensetup.exe");
        if (!File.Exists(exe))
        {
            throw new IOException("not_installed");
        }
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = prefs.Folder, UseShellExecute = true });
        prefs.GraphicsConfigured = true;
        prefs.Save();
    }

    /// <summary>
    /// Every press passes PrepareLauncherForPlay first. If the manifest is still missing, discovery
    /// reruns; if the client is not installed, it is installed through Run. Otherwise the game is
    /// launched: the account is refreshed, files are brought in line, the game server is probed,
    /// the client is checked, the bridges are created, and the process is started and handed to
    /// BeginGameSession.
    /// </summary>
    private async void PlayOrInstall(object sender, RoutedEventArgs e)
    {
        if (busy || discovering || changingAccount || !HasMasterSession)
        {
            return;
        }
        if (!await PrepareLauncherForPlay())
        {
            return;
        }
        if (manifest is null)
        {
            await Discover();
            return;
        }
        if (!installed)
        {
            await Run(async ct =>
            {
                await new Installer(portal).Install(manifest, prefs.Folder, Progress(), ct);
                await LanguagePacks.Apply(portal, manifest, prefs.Folder, prefs.GameLanguage, ct);
                installed = true;
                prefs.Save();
            });
            return;
        }
        if (user is null)
        {
            AuthMessage.Text = T("Bitte melde dich zuerst mit deinem Testaccount an.", "Please sign in with your test account first.");
            Username.Focus();
            return;
        }
        // `busy` is set here without Run, so there is no cancellation source and the pause button
        // stays hidden during the launch.
        busy = true;
        PlayButton.IsEnabled = false;
        EnglishButton.IsEnabled = false;
        GermanButton.IsEnabled = false;
        VerifyButton.IsEnabled = false;
        ExistingButton.IsEnabled = false;
        BrowseButton.IsEnabled = false;
        try
        {
            // Reloads the account from the server so the launch uses current account data and
            // language.
            user = await portal.Call<User>("/api/me");
            await SyncGameLanguage();
            if (LanguagePacks.GameRunning())
            {
                throw new IOException("game_running");
            }
            await LanguagePacks.Apply(portal, manifest, prefs.Folder, prefs.GameLanguage, CancellationToken.None, Progress());
            await new Installer(portal).UpdateConnectionFiles(manifest, prefs.Folder);
            // Only a reachability probe; the connection is disposed when the method leaves this
            // scope.
            using var tcp = new System.Net.Sockets.TcpClient();
            // WaitAsync throws TimeoutException after 4 seconds; refused connections surface as
            // SocketException. Each has its own message below.
            await tcp.ConnectAsync(portal.GameHost, portal.GamePort).WaitAsync(TimeSpan.FromSeconds(4));
            if (!prefs.GraphicsConfigured)
            {
                StartGraphics();
                InstallStatus.Text = T("Bitte die Grafik speichern, dann erneut Spielen wählen.", "Save your graphics settings, then choose Play again.");
                // Stops without launching. StartGraphics has already marked graphics as
                // configured, so the next press goes straight to the launch.
                return;
            }
            var exe = manifest.Files.Single(f => f.Path == "ElriTec-Client.exe");
            if (!await Installer.HashMatches(Path.Combine(prefs.Folder, exe.Path), exe.Sha256))
            {
                throw new InvalidDataException("file_mismatch: ElriTec-Client.exe");
            }
            var directExe = await DirectLogin.EnsureClient(portal, prefs.Folder);
            questVoice?.Dispose();
            questVoice = null;
            // The voice bridge is created only for the German game language.
            if (prefs.GameLanguage == "de")
            {
                questVoice = await QuestVoiceBridge.Start(portal, manifest!, prefs.Folder, Dispatcher, connected =>
                {
                    if (!connected && !closing)
                    {
                        InstallStatus.Text = T("Sprachausgabe kurz unterbrochen. Verbindung wird erneuert …", "Voice-over disconnected. Reconnecting …");
                    }
                });
            }

            directLogin?.Dispose();
            directLogin = new DirectLogin(prefs.Folder);
            donationBridge?.Dispose();
            donationBridge = new DonationBridge(prefs.Folder, masterPortal);
            // `user` is non-null here because of the earlier null check and the refresh from the
            // server.
            var gameProcess = directLogin.Start(directExe, prefs.Folder, user!.Username, portal, user!.AccountId);
            questVoice?.Attach(gameProcess);
            BeginGameSession(gameProcess);
            InstallStatus.Text = T("Spiel gestartet. Viel Spaß in ElriTec!", "Game launched. Enjoy ElriTec!");
            // Not awaited. Failures of the login are reported later by ObserveDirectLogin.
            _ = ObserveDirectLogin(directLogin);
        }
        catch (System.Net.Sockets.SocketException)
        {
            InstallStatus.Text = T("Spielserver nicht erreichbar. Bitte später erneut versuchen.", "Game server unreachable. Please try again later.");
        }
        catch (TimeoutException)
        {
            InstallStatus.Text = T("Spielserver nicht erreichbar. Bitte die Internetverbindung prüfen.", "Game server unreachable. Please check your internet connection.");
        }
        catch (Exception ex)
        {
            InstallStatus.Text = Friendly(ex);
        }
        finally
        {
            // Bridges are kept only when a game session actually started. Any earlier failure
            // disposes the donation bridge and a voice bridge without a live game.
            if (!ActiveGameAlive)
            {
                donationBridge?.Dispose();
                donationBridge = null;
            }
            if (questVoice is not null && !questVoice.GameAlive)
            {
                questVoice.Dispose();
                questVoice = null;
            }
            busy = false;
            EnglishButton.IsEnabled = true;
            GermanButton.IsEnabled = true;
            VerifyButton.IsEnabled = true;
            ExistingButton.IsEnabled = true;
            BrowseButton.IsEnabled = true;
            UpdateLabels();
        }
    }

    /// <summary>
    /// The Progress&lt;Transfer&gt; is created on the UI thread, so reports update controls there.
    /// Example: Done 250, Total 1000 gives 25 %. Total 0 gives 0 %. Done 1,500,000 of 4,000,000,000
    /// shows "1.5 / 4000.0 MB" with the current culture's decimal separator. Totals of 1 or less
    /// show only the stage name, and unknown stages get the checksum text.
    /// </summary>
    private IProgress<Transfer> Progress()
        => new Progress<Transfer>(p =>
        {
            if (closing)
            {
                return;
            }
            if (p.Stage == "patch_download")
            {
                PlayButton.Content = "UPDATE …";
            }
            DownloadProgress.Value = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
            var stage = p.Stage switch
            {
                "patch_download" => T("Update wird geladen", "Downloading update"),
                "maps" => T("Lobby-Karte prüfen & laden", "Checking & downloading lobby map"),
                "voice" => T("Sprachausgabe prüfen & laden", "Checking & downloading voice files"),
                "download" => T("Herunterladen", "Downloading"),
                "extract" => T("Installieren & prüfen", "Installing & verifying"),
                "verify" => T("Dateien prüfen", "Verifying files"),
                _ => T("Paket-Signatur & Prüfsumme kontrollieren", "Checking package checksum")
            };
            InstallStatus.Text = p.Total > 1 ? $"{stage} · {p.Done / 1_000_000.0:0.0} / {p.Total / 1_000_000.0:0.0} MB" : stage;
        });

    /// <summary>
    /// Shared wrapper for cancellable file work. It refuses while busy or discovering, disables
    /// conflicting controls and closes the settings overlay. Success shows the idle status,
    /// cancellation shows the paused message, and other errors go through Friendly. The Play button
    /// is re-enabled only indirectly, through UpdateLabels in finally.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (busy || discovering)
        {
            return;
        }
        busy = true;
        operation = new CancellationTokenSource();
        PlayButton.IsEnabled = false;
        LanguageButton.IsEnabled = false;
        EnglishButton.IsEnabled = false;
        GermanButton.IsEnabled = false;
        VerifyButton.IsEnabled = false;
        BrowseButton.IsEnabled = false;
        ExistingButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        try
        {
            await action(operation.Token);
            Ready();
        }
        catch (OperationCanceledException)
        {
            InstallStatus.Text = T("Pausiert. Der Download wird beim nächsten Versuch fortgesetzt.", "Paused. The download will resume on your next attempt.");
        }
        catch (Exception ex)
        {
            InstallStatus.Text = Friendly(ex);
        }
        finally
        {
            busy = false;
            operation.Dispose();
            operation = null;
            LanguageButton.IsEnabled = true;
            EnglishButton.IsEnabled = true;
            GermanButton.IsEnabled = true;
            VerifyButton.IsEnabled = true;
            BrowseButton.IsEnabled = true;
            ExistingButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;
            UpdateLabels();
        }
    }

    /// <summary>
    /// Maps error codes carried in exception messages to localized texts. An unknown message on an
    /// InvalidDataException keeps the raw code, e.g. "client_version" becomes "File verification
    /// failed. Installation stopped: client_version". Everything else gets the generic
    /// connection-or-access text.
    /// </summary>
    private string Friendly(Exception ex) => ex.Message switch
    {
        "direct_login_unavailable" => T("Direkte Anmeldung derzeit nicht erreichbar. Bitte erneut starten.", "Direct sign-in is currently unavailable. Please launch again."),
        "game_login_rejected" => T("Spielanmeldung abgelehnt. Prüfe, ob dieser Account bereits im Spiel ist, und starte erneut.", "Game sign-in rejected. Check whether this account is already in game, then launch again."),
        "invalid_credentials" => T("Benutzername oder Passwort stimmt nicht.", "Username or password is incorrect."),
        "account_unavailable" or "account_not_owned" => T("Dieser Spielaccount ist nicht verfügbar. Bitte die Liste aktualisieren.", "This game account is unavailable. Please refresh the list."),
        "registration_closed" => T("Die Registrierung ist aktuell geschlossen.", "Registration is currently closed."),
        "session_expired" => T("Bitte erneut anmelden.", "Please sign in again."),
        "rate_limited" or "try_later" => T("Zu viele Versuche. Bitte später erneut versuchen.", "Too many attempts. Please try again later."),
        "folder_not_empty" => T("Bitte einen leeren Installationsordner wählen.", "Please choose an empty installation folder."),
        "install_elevation_cancelled" => T("Installation abgebrochen: Windows-Freigabe nicht bestätigt. Erneut versuchen oder einen eigenen Ordner wählen.", "Installation cancelled: Windows permission was not granted. Retry or choose your own folder."),
        "install_permissions" => T("Keine Schreibrechte im Installationsordner. Bitte einen eigenen leeren Ordner wählen.", "The installation folder is not writable. Please choose your own empty folder."),
        "disk_space" => T("Zu wenig freier Speicherplatz im Zielordner.", "Insufficient free disk space."),
        "game_running" => T("Bitte zuerst das Spiel schließen, dann die Sprache ändern oder erneut starten.", "Close the game before changing language or launching again."),
        "voice_unavailable" => T("Sprachausgabe nicht erreichbar. Bitte erneut versuchen.", "Voice service unavailable. Please try again."),
        "not_installed" => T("Bitte zuerst den Client installieren oder auswählen.", "Please install or select your client first."),
        "username_format" or "password_format" => T("Bitte Benutzername und Passwort prüfen.", "Please check your username and password."),
        _ when ex is InvalidDataException => T("Dateiprüfung fehlgeschlagen. Installation wurde gestoppt: ", "File verification failed. Installation stopped: ") + ex.Message,
        _ => T("Verbindung oder Zugriff fehlgeschlagen. Bitte erneut versuchen.", "Connection or file access failed. Please try again.")
    };

    /// <summary>
    /// Four sequential ints, matching the native RECT layout that GetWindowRect writes into.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returns the window frame in screen coordinates, or false on failure, in which case centering
    /// is skipped.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out WindowRect rect);
    /// <summary>
    /// Moves the native window directly, with the position in device pixels as returned by
    /// Screen.WorkingArea.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter,
        int x, int y, int cx, int cy, uint flags);
}
