/*
 * Starts the launcher and runs two loopback bridges between the installed game client and the
 * portal. App handles the maintenance command-line modes, first-run setup and a single-instance
 * guard for each executable before it shows the main window. DirectLogin points the client's
 * connection configuration at a one-use loopback listener and starts the client with a random
 * nonce. It hands the portal's login packet only to a request that carries that nonce and the
 * expected username. DonationBridge rewrites the donation link in the message tables to a loopback
 * URL and answers one exact GET with a redirect that carries a freshly issued code. Disposing
 * either bridge restores files that still hold its rewritten bytes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

namespace ElriTec.Launcher;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The mutex is held for the whole run. ownsInstance records whether this process created it,
    /// so only the owner releases it on exit.
    /// </summary>
    private Mutex? instance;
    private bool ownsInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Maintenance modes run without a window. Explicit shutdown mode keeps the app alive until
        // Shutdown is called, and the mode's result becomes the process exit code.
        if (e.Args is ["--prepare-game-folder", var preparedFolder])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(WindowsInstallation.PrepareDefaultFolder(preparedFolder));
            return;
        }
        if (e.Args is ["--apply-launcher-update", var updateStage])
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await SelfUpdater.Apply(updateStage));
            return;
        }
        // First-run bootstrap happens only when there are no arguments. A true result means this
        // process just exits, and any exception shows a bilingual message and exits with code 1.
        var directStart = e.Args.Length == 0;
        if (directStart)
        {
            try { if (WindowsInstallation.BootstrapFreshLauncher()) { Shutdown(); return; } }
            catch (Exception) { System.Windows.MessageBox.Show("Der Launcher konnte nicht eingerichtet werden. Bitte einen beschreibbaren Ordner verwenden. / Launcher setup failed. Please use a writable folder.", "ElriTec"); Shutdown(1); return; }
        }

        // The mutex name is a hex hash of the upper-cased executable path. Copies in different
        // folders can therefore run side by side, while a second start of the same copy exits, and
        // path characters never reach the object name.
        var identity = Environment.ProcessPath?.ToUpperInvariant() ?? "";
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        // The Local\ prefix scopes the name to the current session. A process that does not obtain
        // ownership exits without showing anything.
        instance = new Mutex(true, "Local\\ElriTecLauncher-" + digest, out ownsInstance);
        if (!ownsInstance)
        {
            Shutdown();
            return;
        }

        // The failure flag may appear anywhere in the arguments.
        var window = new MainWindow { UpdateRecovered = e.Args.Contains("--launcher-update-failed") };
        MainWindow = window;
        // The update stage is acknowledged only after the window has first rendered, so a build
        // that cannot show its UI never confirms itself. If acknowledging throws, the app exits
        // with code 2.
        if (e.Args is ["--launcher-update-health", var stage])
        {
            window.ContentRendered += (_, _) =>
            {
                try { SelfUpdater.Acknowledge(stage); } catch { Shutdown(2); }
            };
        }
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only the owning process may call ReleaseMutex, because calling it without ownership
        // throws. Every process still disposes its handle.
        if (ownsInstance)
        {
            instance?.ReleaseMutex();
        }
        instance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Packet holds the base64 login packet bytes and AccountId names the account it was issued for.
/// ValidateResponse checks both.
/// </summary>
public record GameLoginResponse(string Packet, int AccountId);

/// <summary>A one-use web-donation code.</summary>
public record WebLink(string Code);

/// <summary>
/// Direct login proxy. The original client's clientinfo.xml is pointed at an
/// ephemeral 127.0.0.1 listener; the portal's login packet is delivered only to
/// a connection that presents this process's nonce and the expected account.
/// The original clientinfo.xml is restored once the response is delivered or
/// the exchange ends.
/// </summary>
public sealed class DirectLogin : IDisposable
{
    /// <summary>
    /// Expected digest and exact byte length of the direct client executable. The digest also names
    /// its download path.
    /// </summary>
    public const string ClientHash = "c2a466807728a6eb64f3b7b04a732f5e0cf6128ece145ce081e3a5ab0ac5d6de";
    public const long ClientSize = 16_143_872;

    private readonly string infoPath; // original direct client configuration
    private readonly byte[] originalInfo; // pre-login configuration
    private readonly byte[] localInfo; // loopback configuration pointing at the listener
    private readonly Action<string>? diagnostic;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0); // ephemeral one-use client connection
    /// <summary>
    /// Bounds the accept and request phase to three minutes. After a successful delivery, Exchange
    /// turns this timer off so the post-login read can keep going.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new(TimeSpan.FromMinutes(3)); // bounds all local negotiation
    /// <summary>
    /// 32 random bytes become 44 base64 characters with one '=' of padding. Trimming the padding
    /// leaves exactly 43 ASCII characters, the length Exchange compares.
    /// </summary>
    private readonly string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) // proves the stream is this process's direct client
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// Exchange.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously); // successful response was delivered
    /// <summary>
    /// restored makes the configuration restore happen at most once. disposed makes Dispose
    /// idempotent and blocks Start after disposal.
    /// </summary>
    private bool restored, disposed;

    /// <summary>
    /// Reads the original configuration and starts listening on an ephemeral loopback port. It
    /// builds, but does not yet write, a copy whose connection address and port name that listener.
    /// It throws InvalidDataException when the root has no connection element.
    /// </summary>
    public DirectLogin(string folder, Action<string>? diagnostic = null)
    {
        this.diagnostic = diagnostic;
        infoPath = Installer.SafePath(folder, "data/clientinfo.xml");
        Installer.CheckAncestors(infoPath);
        originalInfo = File.ReadAllBytes(infoPath);
        var document = XDocument.Parse(Encoding.UTF8.GetString(originalInfo));
        var connection = document.Root?.Element("connection") ?? throw new InvalidDataException("client_configuration");
        // No other socket may share the bound port. The backlog is 4 pending connections.
        listener.Server.ExclusiveAddressUse = true;
        listener.Start(4);
        connection.SetElementValue("address", "127.0.0.1");
        connection.SetElementValue("port", ((IPEndPoint)listener.LocalEndpoint).Port);
        // The rewritten bytes are kept so RestoreInfo can tell whether the file on disk still
        // holds exactly this rewrite.
        localInfo = Encoding.UTF8.GetBytes(document.ToString());
    }

    /// <summary>Resolves after a valid direct-login response is delivered.</summary>
    public Task Completion => ready.Task;

    /// <summary>The direct game process, available once Start returns.</summary>
    public Process? Game { get; private set; }

    /// <summary>Downloads the hash-verified direct client unless it is already present.</summary>
    public static async Task<string> EnsureClient(Portal portal, string folder, CancellationToken ct = default)
    {
        // Refuses while the game runs, because the executable may be replaced in place.
        if (LanguagePacks.GameRunning()) throw new IOException("game_running");
        var target = Installer.SafePath(folder, "ElriTec-Direct.exe");
        Installer.CheckAncestors(target);
        // An existing file whose digest matches is reused without any download.
        if (await Installer.HashMatches(target, ClientHash, ct)) return target;
        using var response = await portal.Http.GetAsync($"/downloads/client-components/{ClientHash}.exe",
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A declared Content-Length other than ClientSize is rejected before any body is read. A
        // missing header falls through to the counted checks below.
        if (response.Content.Headers.ContentLength is { } length && length != ClientSize)
            throw new InvalidDataException("direct_client_size");
        // The body goes to a uniquely named sibling temp file, so the target path never holds a
        // partial download. The finally deletes the temp on every outcome; after a successful move
        // it no longer exists.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(temp))
            {
                var buffer = new byte[128 * 1024];
                long total = 0L;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // The running total stops an oversized body as soon as it passes ClientSize.
                    // The check after the loop rejects a short body.
                    if (total > ClientSize) throw new InvalidDataException("direct_client_size");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                if (total != ClientSize) throw new InvalidDataException("direct_client_size");
            }
            // The hash is taken from the finished, closed file. The game-running and ancestor
            // checks are repeated just before the move because the download took time.
            if (!await Installer.HashMatches(temp, ClientHash, ct)) throw new InvalidDataException("direct_client_hash");
            if (LanguagePacks.GameRunning()) throw new IOException("game_running");
            Installer.CheckAncestors(target);
            File.Move(temp, target, true);
            return target;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Starts the direct client and returns as soon as the process exists.</summary>
    public Process Start(string exe, string folder, string username, Portal portal, int accountId)
    {
        // Order matters: the loopback configuration is written and Exchange is already accepting
        // before the client starts and reads it. Any failure disposes this instance, which stops
        // the listener and restores the original configuration, and then the exception is
        // rethrown.
        if (disposed) throw new ObjectDisposedException(nameof(DirectLogin));
        try
        {
            File.WriteAllBytes(infoPath, localInfo);
            _ = Exchange(portal, username, accountId);
            var info = new ProcessStartInfo(exe)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
            };
            // The nonce passed as "-t:" plus the nonce is what Exchange later expects in the 43
            // nonce bytes of the login request.
            info.ArgumentList.Add("-t:" + nonce);
            info.ArgumentList.Add(username);
            info.ArgumentList.Add("-1rag1");
            Game = Process.Start(info) ?? throw new IOException("game_start");
            return Game;
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Accepts loopback connections until one sends a matching login request, then fetches,
    /// validates and writes the portal's packet. It then restores the configuration, stops the
    /// listener and completes Completion, and afterwards only logs traffic until the client closes
    /// the connection. Any exception faults Completion, and the finally restores and stops on every
    /// path.
    /// </summary>
    private async Task Exchange(Portal portal, string username, int accountId)
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(lifetime.Token);
                diagnostic?.Invoke("Local client connected");
                // Each connection has 10 seconds to send its request, and the overall lifetime
                // bounds it as well.
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                requestTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                var stream = client.GetStream();
                var prefix = new byte[4];
                try
                {
                    await stream.ReadExactlyAsync(prefix, requestTimeout.Token);
                    diagnostic?.Invoke($"Local packet type={BinaryPrimitives.ReadUInt16LittleEndian(prefix):x4}, size={BinaryPrimitives.ReadUInt16LittleEndian(prefix.AsSpan(2))}");
                    // Only a prefix with little-endian type 0x0825 and size 135 goes on. Any other
                    // connection is dropped by the using, and the loop waits for the next one.
                    if (BinaryPrimitives.ReadUInt16LittleEndian(prefix) != 0x0825 || BinaryPrimitives.ReadUInt16LittleEndian(prefix.AsSpan(2)) != 135)
                        continue;
                    // A size of 135 minus the 4-byte prefix leaves 131 body bytes. The username is
                    // body bytes 5 to 28 and the nonce is bytes 88 to 130: 43 bytes, the nonce's
                    // length.
                    var body = new byte[131];
                    await stream.ReadExactlyAsync(body, requestTimeout.Token);
                    var requestUsername = ReadUsername(body.AsSpan(5, 24));
                    diagnostic?.Invoke($"Local account matches={requestUsername.Equals(username, StringComparison.OrdinalIgnoreCase)}, nonce matches={CryptographicOperations.FixedTimeEquals(body.AsSpan(88, 43), Encoding.ASCII.GetBytes(nonce))}");
                    if (!requestUsername.Equals(username, StringComparison.OrdinalIgnoreCase)
                        || !CryptographicOperations.FixedTimeEquals(body.AsSpan(88, 43), Encoding.ASCII.GetBytes(nonce)))
                        continue;
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) { continue; }
                catch (IOException) { continue; }
                // A per-connection timeout or IO error only moves on to the next connection, while
                // cancellation of the whole lifetime reaches the outer handler. The portal is
                // asked only after a request passes both checks.
                var login = await portal.Call<GameLoginResponse>("/api/game/login", new { }, true);
                var packet = Convert.FromBase64String(login.Packet);
                // A mismatch throws here, before anything is written, and the outer catch faults
                // Completion.
                ValidateResponse(packet, login.AccountId, accountId);
                await stream.WriteAsync(packet, lifetime.Token);
                // The configuration is restored right after delivery, while the client is still
                // running.
                RestoreInfo();
                listener.Stop();
                // Turns off the three-minute timer so the post-login read below is not cancelled
                // by it.
                lifetime.CancelAfter(Timeout.InfiniteTimeSpan);
                ready.TrySetResult();
                // Reads up to 32 bytes at a time only to log them. The logged type is the first
                // two bytes of each chunk, or 0 for a one-byte read.
                var remaining = new byte[32];
                int read;
                while ((read = await stream.ReadAsync(remaining, lifetime.Token)) > 0)
                    diagnostic?.Invoke($"Post-login client bytes: {read}; type={(read >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(remaining) : 0):x4}");
                diagnostic?.Invoke("Client closed its login connection");
                return;
            }
        }
        catch (Exception ex)
        { diagnostic?.Invoke("Exchange ended: " + ex.GetType().Name); ready.TrySetException(ex); }
        finally { try { RestoreInfo(); } finally { listener.Stop(); } }
    }

    /// <summary>Rejects a malformed response or one that names a different account.</summary>
    public static void ValidateResponse(byte[] packet, int responseAccount, int expectedAccount)
    {
        // Accepts only when the portal's account equals the expected one and the packet is 64 to
        // 4096 bytes long and starts with type 0x0ac4. The 16-bit word at offset 2 must equal the
        // real length, for example 100 for a 100-byte packet, and the 32-bit value at offset 8
        // must equal the expected account.
        if (responseAccount != expectedAccount || packet.Length is < 64 or > 4096 ||
            BinaryPrimitives.ReadUInt16LittleEndian(packet) != 0x0ac4 ||
            BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(2)) != packet.Length ||
            (int)BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(8)) != expectedAccount)
            throw new InvalidDataException("direct_login_response");
    }

    /// <summary>Reads a fixed, NUL-padded rAthena username field.</summary>
    public static string ReadUsername(ReadOnlySpan<byte> bytes)
    {
        var end = bytes.IndexOf((byte)0); // rAthena fixed username field is NUL-padded
        // With no NUL in the field, all of its bytes are decoded.
        return Encoding.ASCII.GetString(end < 0 ? bytes : bytes[..end]);
    }

    /// <summary>
    /// Exchange's finally and Dispose can both call this, so the lock and the flag make the body
    /// run at most once. Original bytes go back only when the file still holds exactly localInfo,
    /// so a configuration changed by anything else is left alone.
    /// </summary>
    private void RestoreInfo()
    {
        lock (this)
        {
            if (restored) return;
            restored = true;
            if (File.Exists(infoPath) &&
                File.ReadAllBytes(infoPath).AsSpan().SequenceEqual(localInfo))
                File.WriteAllBytes(infoPath, originalInfo);
        }
    }
    /// <summary>
    /// Cancelling lifetime ends a pending accept or read in Exchange, which then runs its own
    /// finally. The direct RestoreInfo call covers the case where Exchange was never started.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        listener.Stop();
        RestoreInfo();
    }
}

/// <summary>Temporarily redirects the client's donation link to the user's portal donation page.</summary>
public sealed class DonationBridge : IDisposable
{
    private const string OriginalUrl = "https://rathena.org/board/clients/donations/";
    private readonly Func<Task<WebLink>> issue;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0); // no public interface
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Each rewritten file with its original and rewritten bytes, which Dispose uses to undo only
    /// its own rewrite.
    /// </summary>
    private readonly List<(string Path, byte[] Original, byte[] Local)> files = [];
    private readonly string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) // proves this process requested the http://127.0.0.1 URL.
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private bool disposed;
    public string LocalUrl { get; private set; } = "";

    /// <summary>
    /// Each call of this issuer asks the master portal for a new web link. The internal constructor
    /// accepts any issuer.
    /// </summary>
    public DonationBridge(string folder, Portal master) : this(folder, () => master.Call<WebLink>("/api/master/web-link", null, true)) { }
    /// <summary>
    /// Rewrites both message tables and then listens in the background. Each table must contain the
    /// link exactly once or Rewrite throws, and on any failure Dispose restores the files already
    /// written and stops the listener.
    /// </summary>
    internal DonationBridge(string folder, Func<Task<WebLink>> issuer)
    {
        issue = issuer;
        try
        {
            listener.Start(8);
            LocalUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/charge/{nonce}";
            foreach (var path in new[] { "data/msgstringtable.txt", "data/msgstringtable.csv" })
            {
                var target = Installer.SafePath(folder, path);
                SelfUpdater.CheckPath(target);
                var original = File.ReadAllBytes(target);
                var local = Rewrite(original, path.EndsWith(".csv", StringComparison.Ordinal), LocalUrl);
                files.Add((target, original, local));
                Write(target, local);
            }
            _ = Listen();
        }
        catch { Dispose(); throw; }
    }

    internal static byte[] Rewrite(byte[] input, bool csv, string url)
    {
        var text = Encoding.Latin1.GetString(input); // preserve every non-target byte 1:1
        var changed = 0;
        if (csv)
        {
            // The second column of each row is base64; only rows that decode to
            // the original link, optionally with a trailing '#', are replaced.
            text = Regex.Replace(text, @"(?m)^([^,\r\n]+),([^,\r\n]+)", match =>
            {
                string decoded;
                try { decoded = Encoding.Latin1.GetString(Convert.FromBase64String(match.Groups[2].Value)); }
                catch (FormatException) { return match.Value; }
                if (decoded != OriginalUrl && decoded != OriginalUrl + "#") return match.Value;
                changed++;
                // Only the first two columns are matched, so the rest of the row stays. The new
                // URL is base64-encoded again and a trailing '#' is kept, so a row that decodes to
                // the link plus '#' becomes LocalUrl plus '#'.
                return match.Groups[1].Value + "," + Convert.ToBase64String(Encoding.ASCII.GetBytes(
                    url + (decoded.EndsWith('#') ? "#" : "")));
            });
        }
        else
        {
            // Every occurrence is counted and replaced, so two occurrences fail the check below.
            changed = Regex.Matches(text, Regex.Escape(OriginalUrl)).Count;
            text = text.Replace(OriginalUrl, url);
        }
        // Exactly one replacement is required. The constructor writes a file only after this
        // returns, so a rejected table stays unchanged.
        if (changed != 1) throw new InvalidDataException("donation_link_missing");
        return Encoding.Latin1.GetBytes(text);
    }
    /// <summary>
    /// The bytes go to a unique temp sibling, and the target is replaced in one move rather than
    /// written in place. The finally deletes the temp if the move did not happen.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        SelfUpdater.CheckPath(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Serves one connection at a time until lifetime is cancelled. Cancellation, a socket error
    /// after cancellation or a disposed listener ends the loop quietly.
    /// </summary>
    private async Task Listen()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(lifetime.Token);
                await Handle(client);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) when (lifetime.IsCancellationRequested) { }
        catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Reads the request head one byte at a time until CRLF CRLF, capped at 8192 bytes and 10
    /// seconds. A connection that closes first gets no reply, and at the cap the bytes collected so
    /// far are parsed as they are.
    /// </summary>
    private async Task Handle(TcpClient client)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var stream = client.GetStream(); // left open for the fallback below; closed with the client
            var bytes = new List<byte>();
            var one = new byte[1];
            while (bytes.Count < 8192)
            {
                if (await stream.ReadAsync(one, timeout.Token) == 0) return;
                bytes.Add(one[0]);
                if (bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' &&
                    bytes[^2] == '\r' && bytes[^1] == '\n') break;
            }
            var lines = Encoding.ASCII.GetString([.. bytes]).Split("\r\n"); // strict one-GET origin-form parser for the exact fixed link
            var uri = new Uri(LocalUrl);
            bool exactMethod = lines[0] == "GET " + uri.AbsolutePath + " HTTP/1.1"; // the navigation is a GET; nothing is read from the body.
            bool exactHost = lines.Any(l => l.Equals("Host: " + uri.Authority, StringComparison.OrdinalIgnoreCase)); // DNS rebinding presents another Host.
            // Any Origin header, or a Sec-Fetch-Dest other than document, marks the request as
            // something other than a plain navigation, and it is treated as a mismatch.
            if (lines.Any(l => l.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase)) ||
                lines.Any(l => l.StartsWith("Sec-Fetch-Dest:", StringComparison.OrdinalIgnoreCase) &&
                    !l.Equals("Sec-Fetch-Dest: document", StringComparison.OrdinalIgnoreCase))) exactMethod = false;
            // A code is requested only for the exact request line and Host. Everything else gets
            // an empty 404.
            var response = !exactMethod || !exactHost
                ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                : await AuthorizedRedirect(timeout.Token);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response), timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or TimeoutException or InvalidOperationException
            or HttpRequestException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Failures while reading, issuing or writing fall back to a redirect without a login
            // code. A failure while writing that fallback is ignored.
            try
            {
                var redirect = Encoding.ASCII.GetBytes("HTTP/1.1 302 Found\r\nLocation: https://game.example/donate/\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                await client.GetStream().WriteAsync(redirect, lifetime.Token);
            }
            catch { }
        }
    }

    private async Task<string> AuthorizedRedirect(CancellationToken ct)
    {
        // Each accepted request gets a freshly issued code, and the 10-second request timeout cuts
        // off the wait.
        var code = await issue().WaitAsync(ct);
        // The code must be exactly 43 base64url characters before it goes into the Location
        // header, so no CR, LF or other character outside that set reaches the response.
        if (!Regex.IsMatch(code.Code, "^[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("web_link_invalid");
        return "HTTP/1.1 302 Found\r\nLocation: https://game.example/donate/#login=" + code.Code + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
    }
    /// <summary>
    /// Stops listening, then restores each file only if it still holds exactly the bytes this
    /// bridge wrote. IO and access errors are swallowed per file, so the remaining files are still
    /// tried.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        listener.Stop();
        foreach (var file in files)
        {
            try
            {
                SelfUpdater.CheckPath(file.Path);
                if (File.ReadAllBytes(file.Path).AsSpan().SequenceEqual(file.Local))
                    Write(file.Path, file.Original);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
