/*
 * Downloads a signed language manifest for "de" or "en" and checks it with Parse. It then fetches
 * each listed file whose local copy fails the hash check, verifying size and SHA-256 before
 * holding it in memory. Only after every file has passed, and a second check that no client
 * process is running, are the files written to disk. The pack's entries then replace the matching
 * entries of the base manifest. That merged manifest goes through MapPacks.Apply and then
 * VoicePacks.Apply, and Apply returns the result.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace ElriTec.Launcher;

public record LanguagePack(string Version, string Language, string ClientExeSha256, List<FileEntry> Files);
public record LanguagePreference(string Language);

public static class LanguagePacks
{
    /// <summary>
    /// Parse sorts both this list and the manifest's paths before comparing them, so the order here
    /// has no effect.
    /// </summary>
    public static readonly string[] Paths = new List<string>{
        "data/msgstringtable.txt","data/msgstringtable.csv",
        "data/luafiles514/lua files/msgstring_kr.lub","data/luafiles514/lua files/msgstring_kr_s.lub",
        "SystemEN/OngoingQuests.lub","SystemEN/itemInfo.lua","SystemEN/Sign_Data.lub",
        "data/luafiles514/lua files/skillinfoz/skillinfolist.lub","data/luafiles514/lua files/skillinfoz/skilldescript.lub"}
        .Concat(LocalizedButtons.Paths).ToArray();

    public static void ValidateLanguage(string language)
    { if (language != "de" && language != "en") throw new InvalidDataException("language_invalid"); }

    public static LanguagePack Parse(byte[] bytes, byte[] signature, string key, string language, string exeHash)
    {
        ValidateLanguage(language);
        using var rsa = RSA.Create(); rsa.ImportFromPem(key.AsSpan());
        // The signature is checked over the raw bytes before any JSON parsing, so unsigned content
        // never reaches the deserializer.
        if (!rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("language_signature");
        var p = System.Text.Json.JsonSerializer.Deserialize<LanguagePack>(bytes, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("language_manifest");
        // ClientExeSha256 must equal the installed client executable's hash, so a pack built for a
        // different client is rejected. The count check together with the sorted comparison
        // requires exactly the Paths set.
        if (p.Language != language || p.Version != "7" || p.ClientExeSha256 != exeHash ||
            p.Files.Count != Paths.Length || !p.Files.Select(f => f.Path).Order().SequenceEqual(Paths.Order()))
            throw new InvalidDataException("language_manifest");
        // OngoingQuests.lub may be up to 8,000,000 bytes and every other file up to 2,000,000. A
        // hash with uppercase hex fails the pattern.
        foreach (var f in p.Files) if (f.Size < 1 || f.Size > (f.Path == "SystemEN/OngoingQuests.lub" ? 8_000_000 : 2_000_000) || !System.Text.RegularExpressions.Regex.IsMatch(f.Sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("language_manifest");
        return p;
    }

    public static bool GameRunning()
    {
        foreach (var name in new[] { "ElriTec-Client", "ElriTec-Direct" })
        {
            var found = System.Diagnostics.Process.GetProcessesByName(name); var any = found.Length > 0;
            // Every handle is disposed before the early return.
            foreach (var p in found) p.Dispose(); if (any) return true;
        }

        return false;
    }

    public static async Task<Manifest> Apply(Portal portal, Manifest basis, string folder, string language, CancellationToken ct, IProgress<Transfer>? progress = null)
    {
        ValidateLanguage(language);
        if (GameRunning()) throw new IOException("game_running");
        Installer.CheckAncestors(folder); var url = $"/downloads/languages/v7/{language}/";
        var bytes = await FreshDownloads.Get(portal.Http, $"{url}manifest.json", ct);
        // A manifest larger than 32,000 bytes is refused before any signature work.
        if (bytes.Length > 32_000) throw new InvalidDataException("language_manifest");
        var signature = Convert.FromBase64String(Encoding.ASCII.GetString(await FreshDownloads.Get(portal.Http, $"{url}manifest.sig", ct)).Trim());
        // Single throws unless the base manifest has exactly one client executable entry.
        var pack = Parse(bytes, signature, portal.PublicKey, language, basis.Files.Single(f => f.Path == "ElriTec-Client.exe").Sha256);
        var staged = new List<(string, byte[])>();
        foreach (var f in pack.Files)
        {
            var path = Installer.SafePath(folder, f.Path); Installer.CheckAncestors(path);
            if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("unsafe_path");
            // A file whose current contents already match is neither downloaded nor rewritten.
            if (await Installer.HashMatches(path, f.Sha256, ct)) continue;
            progress?.Report(new("patch_download", 0, f.Size));
            var escaped = string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
            var data = await portal.Http.GetByteArrayAsync($"{url}files/{escaped}?sha256={f.Sha256}", ct);
            if (data.Length != f.Size || !Convert.ToHexString(SHA256.HashData(data)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("language_hash");
            staged.Add((path, data));
        }
        // Nothing is written until every download has verified, so a failure earlier leaves the
        // folder unchanged. The game check is repeated because it may have started during the
        // downloads.
        if (GameRunning()) throw new IOException("game_running");
        // Each file is written under a unique temporary name and then moved over the target. The
        // finally block removes the temporary file if the write or move failed.
        foreach (var (path, data) in staged) { ct.ThrowIfCancellationRequested(); Installer.CheckAncestors(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!); var tmp = $"{path}.{Guid.NewGuid():N}.tmp"; try { await File.WriteAllBytesAsync(tmp, data, ct); File.Move(tmp, path, true); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
        var replaced = pack.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        // Pack entries take the place of base entries with the same path, and UnpackedSize is
        // recomputed from the merged list.
        var files = basis.Files.Where(f => !replaced.Contains(f.Path)).Concat(pack.Files).ToList();
        var pinned = await MapPacks.Apply(portal, basis with { Language = language, Files = files, UnpackedSize = files.Sum(f => f.Size) }, folder, ct, progress);
        return await VoicePacks.Apply(portal, pinned, folder, language, ct, progress);
    }
}
