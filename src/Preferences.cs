/*
 * Keeps launcher settings and session tokens in an ElriTec folder under local application data.
 * Settings are serialized as JSON to settings.json, and Load falls back to default values on any
 * read or parse failure. Both tokens are encrypted with DPAPI for the current Windows user, so
 * only that user can decrypt them. Their loaders return null when a file is missing or cannot be
 * decrypted.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace ElriTec.Launcher;

public record Transfer(string Stage, long Done, long Total);

public class Preferences
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElriTec");
    public string Language { get; set; } = "de";
    public string GameLanguage { get; set; } = "en";
    public bool PendingGameLanguage { get; set; }
    public bool DesktopShortcutCreated { get; set; }
    public string Folder { get; set; } = WindowsInstallation.DefaultGameFolder;
    public bool GraphicsConfigured { get; set; }
    public int SelectedAccountId { get; set; }
    public static Preferences Load()
    {
        // A missing file, invalid JSON or a literal null all yield defaults; properties absent
        // from the JSON keep their initializers.
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Path.Combine(Root, "settings.json"))) ?? new(); }
        catch { return new(); }
    }
    public void Save()
    {
        // The folder is created first, so the write does not fail on a first run.
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "settings.json"), JsonSerializer.Serialize(this));
    }
    public static void SaveToken(string? token)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "session.bin");
        // File.Delete does not throw when the file is absent, so signing out twice is harmless.
        if (token == null) File.Delete(path);
        else File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }
    public static string? LoadToken()
    {
        // Any failure, including data protected for another user, returns null, the same as having
        // no saved session.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "session.bin")), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    public static void SaveMasterToken(string? token)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "master-session.bin");
        if (token is null)
        {
            File.Delete(path);
            return;
        }
        // The token is written to a temporary file and then moved over the old one, so a failed
        // write leaves the previous file in place.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        File.Move(temp, path, true);
    }

    public static string? LoadMasterToken()
    {
        // Works like LoadToken, but reads the master session file.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "master-session.bin")), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
