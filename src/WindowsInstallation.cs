/*
 * Prepares a Windows machine for the game in three separate jobs: making the game folder writable,
 * keeping a home copy of the launcher, and maintaining a desktop shortcut. EnsureWritable probes
 * the folder with Writable. Only for the default folder under Program Files does it relaunch the
 * launcher's own executable elevated with --prepare-game-folder and then read that process's exit
 * code. PrepareDefaultFolder returns exit-code style results (0 done, 1 failed, 2 wrong folder),
 * and EnsureWritable accepts only zero. BootstrapFreshLauncher and CheckDesktopShortcutAsync stand
 * alone and share no state with the folder methods.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ElriTec.Launcher;

/// <summary>Windows setup: the game folder's write access, the launcher's home copy and its desktop shortcut.</summary>
public static class WindowsInstallation
{
    /// <summary>
    /// The only folder the elevation path will ever create or open up; both EnsureWritable and
    /// PrepareDefaultFolder go through IsDefault to compare against it.
    /// </summary>
    public static readonly string DefaultGameFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ElriTec");

    /// <summary>
    /// Both sides are made absolute before an ordinal case-insensitive compare, so a relative or
    /// differently cased spelling of the Program Files folder still counts as the default.
    /// </summary>
    private static bool IsDefault(string folder) => string.Equals(Path.GetFullPath(folder), Path.GetFullPath(DefaultGameFolder), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Answers whether files can really be created here by creating a file, since checking the
    /// access rules alone would not say that; other exception types, such as ArgumentException for
    /// a malformed path, pass through uncaught.
    /// </summary>
    private static bool Writable(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A fresh GUID name with CreateNew cannot collide with an existing file, and
            // DeleteOnClose removes the probe when the empty using block disposes the stream, so a
            // successful check leaves the folder as it was.
            using (new FileStream(Path.Combine(folder, ".elritec-write-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns normally only when the folder is writable on exit; every failure is an IOException
    /// whose message is a code string: install_permissions or install_elevation_cancelled.
    /// </summary>
    public static async Task EnsureWritable(string folder, CancellationToken ct)
    {
        if (Writable(folder)) return;
        // A folder the user chose elsewhere is never elevated for; it must already be writable.
        if (!IsDefault(folder)) throw new IOException("install_permissions");
        // The elevated helper is this same executable. The runas verb only takes effect through
        // the shell, hence UseShellExecute, and the folder is passed quoted because Program Files
        // contains a space.
        var info = new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("install_permissions"))
        {
            Verb = "runas",
            UseShellExecute = true,
            Arguments = $"--prepare-game-folder \"{DefaultGameFolder}\"",
        };
        Process helper;
        // With shell execution Start may return null, which is treated like a permission failure.
        // A Win32Exception carrying native error 1223 is reported as install_elevation_cancelled
        // instead of install_permissions; any other Win32Exception propagates unchanged.
        try { helper = Process.Start(info) ?? throw new IOException("install_permissions"); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new IOException("install_elevation_cancelled"); }
        using (helper)
        {
            // Cancelling ct ends this wait with OperationCanceledException; the using block then
            // disposes only the handle, and the elevated process keeps running.
            await helper.WaitForExitAsync(ct);
            // The exit code alone is not trusted: the folder is probed again, so a zero exit that
            // still leaves it unwritable fails too.
            if (helper.ExitCode != 0 || !Writable(folder)) throw new IOException("install_permissions");
        }
    }

    /// <summary>The elevated helper: creates the default game folder and lets the built-in Users group modify it.</summary>
    public static int PrepareDefaultFolder(string folder)
    {
        // Any folder other than the default gives 2 before anything is touched, so the argument
        // can only confirm the fixed folder, never redirect the helper elsewhere.
        if (!IsDefault(folder)) return 2;
        // Any exception in the steps below, whether from the ancestor check, folder creation or
        // the ACL write, becomes exit code 1.
        try
        {
            Installer.CheckAncestors(DefaultGameFolder);
            var directory = Directory.CreateDirectory(DefaultGameFolder);
            var security = directory.GetAccessControl();
            // The rule is added to the folder's existing ACL rather than replacing it. Container
            // and object inheritance pass Modify on to every subfolder and file created later, so
            // an unelevated launcher can install into it.
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>Moves a freshly downloaded launcher to its home and starts it there; false when already running from home.</summary>
    public static bool BootstrapFreshLauncher()
    {
        // ProcessPath is normalised so the compare with the home path is not fooled by a relative
        // or differently cased spelling.
        var current = Path.GetFullPath(Environment.ProcessPath ?? throw new IOException("launcher_path"));
        var home = Path.Combine(Preferences.Root, "Launcher", "ElriTec-Launcher.exe");
        // Already running from home: nothing is copied or started, and the caller gets false.
        if (string.Equals(current, home, StringComparison.OrdinalIgnoreCase)) return false;
        SelfUpdater.CheckPath(home);
        // Copies only when there is no home copy or this build's version is newer than the home
        // file's. Otherwise the existing home copy is left as it is, but it is still started
        // below.
        if (!File.Exists(home) || SelfUpdater.IsNewer(SelfUpdater.CurrentVersion, FileVersion(home)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(home)!);
            // Copying to a unique temp name and then moving with overwrite keeps a half-written
            // copy from ever standing at the home path; if the copy or move throws, the finally
            // block removes the leftover temp file.
            var temp = home + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(current, temp);
                File.Move(temp, home, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Only the process handle is disposed, not the child process; true tells the caller that
        // the home copy has been started.
        Process.Start(new ProcessStartInfo(home) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(home)! })?.Dispose();
        return true;
    }

    private static string FileVersion(string path)
    {
        var version = FileVersionInfo.GetVersionInfo(path);
        return $"{version.FileMajorPart}.{version.FileMinorPart}.{version.FileBuildPart}";
    }

    /// <summary>Keeps the desktop shortcut ElriTec.lnk pointing at exePath; creates it only when asked.</summary>
    public static Task<bool> CheckDesktopShortcutAsync(string? exePath, bool create) => Task.Run(() =>
    {
        // Without an executable path there is nothing to point at, so false is returned and no COM
        // object is created.
        if (exePath is null) return false;
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ElriTec.lnk");
        // A missing shortcut is created only when create is true; otherwise false means that no
        // shortcut exists.
        if (!File.Exists(link) && !create) return false;
        // WScript.Shell is reached through late-bound dynamic COM, so a machine without that
        // ProgID fails with shortcut_unavailable rather than a null reference.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("shortcut_unavailable"))!;
        try
        {
            // CreateShortcut loads the existing .lnk or starts a blank one in memory; nothing
            // reaches disk before Save.
            dynamic shortcut = shell.CreateShortcut(link);
            try
            {
                // The shortcut is written only when its target differs, ignoring case, so an
                // up-to-date shortcut is left untouched. A missing shortcut has an empty target
                // and is therefore always saved.
                if (!string.Equals((string)shortcut.TargetPath, exePath, StringComparison.OrdinalIgnoreCase))
                {
                    shortcut.TargetPath = exePath;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                    shortcut.Save();
                }
                return true;
            }
            finally { Marshal.ReleaseComObject(shortcut); }
        }
        finally { Marshal.ReleaseComObject(shell); }
    });
}
