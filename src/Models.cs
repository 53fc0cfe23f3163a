/*
 * Positional records carry account, server-status and download-manifest data with no behaviour of
 * their own, so any checks live in the code that fills or reads them. MasterLogin repeats
 * MasterView's fields and adds Token and Expires.
 */
using System.Collections.Generic;

namespace ElriTec.Launcher
{
    // ───── Auth / Server models ───────────────────────────────────────────────

    public record MasterIdentity(
        long Id,
        string Username);

    public record GameAccount(
        string Username,
        int AccountId,
        bool IsGm,
        string GameLanguage,
        bool Available);

    /// <summary>
    /// Record equality compares the List by reference, so two views with equal account contents are
    /// still unequal.
    /// </summary>
    public record MasterView(
        MasterIdentity Master,
        List<GameAccount> Accounts,
        bool CanCreateGameAccounts);

    public record MasterLogin(
        string Token,
        long Expires,
        MasterIdentity Master,
        List<GameAccount> Accounts,
        bool CanCreateGameAccounts);

    /// <summary>
    /// Players is nullable, so a count can be absent independently of Online.
    /// </summary>
    public record ServerStatus(
        bool Online,
        int? Players);

    // ───── Manifest / download models ─────────────────────────────────────────

    public record FileEntry(
        string Path,
        long Size,
        string Sha256);

    /// <summary>
    /// Sha256 and size fields exist both for the whole package and for each FileEntry in Files.
    /// </summary>
    public record Manifest(
        string Version,
        string ClientDate,
        string Language,
        string Package,
        long Size,
        string Sha256,
        long UnpackedSize,
        List<FileEntry> Files);
}
