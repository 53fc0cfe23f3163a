/*
 * Fetches a signed voice-file list for one language, checks it, then downloads the listed WAV
 * files into a game folder and merges them into an existing manifest. Parse verifies an RSA
 * signature over the payload before reading any field, then bounds the file count, paths, sizes
 * and hashes. Apply calls Parse, skips files whose on-disk hash already matches, and holds the
 * other downloads in memory. It writes nothing until every download has passed its checks, so a
 * failed download leaves the folder unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElriTec.Launcher;

public record VoicePack(string Kind, int Revision, string Language, string ClientExeSha256, List<FileEntry> Files);

public static class VoicePacks
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The pack must name the requested language and the given client exe hash. It may list at most
    /// 2000 files, each 44 to 8,000,000 bytes, with a total of no more than 128,000,000.
    /// </summary>
    public static VoicePack Parse(byte[] bytes, string key, string language, string exeHash)
    {
        LanguagePacks.ValidateLanguage(language);
        if (bytes.Length > 1_000_000) throw new InvalidDataException("voice_manifest");
        var signed = JsonSerializer.Deserialize<SignedRelease>(bytes, Json) ?? throw new InvalidDataException("voice_manifest");
        var payload = Convert.FromBase64String(signed.Payload);
        var sig = Convert.FromBase64String(signed.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key);
        // The signature covers the raw payload bytes, and it is checked before the payload is
        // deserialized.
        if (!rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("voice_signature");
        var p = JsonSerializer.Deserialize<VoicePack>(payload, Json) ?? throw new InvalidDataException("voice_manifest");
        if (p.Kind != "elritec-quest-voices" || p.Revision < 1 || p.Language != language || p.ClientExeSha256 != exeHash || p.Files == null || p.Files.Count > 2000)
            throw new InvalidDataException("voice_manifest");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in p.Files)
        {
            // For language "de", data/wav/nx_de_intro.wav is accepted. The name part after the
            // prefix must be 1 to 12 lowercase letters, digits or underscores, and the hash must
            // be 64 lowercase hex digits. paths.Add rejects duplicate paths, ignoring case.
            if (f is null || !Regex.IsMatch(f.Path ?? "", $@"\Adata/wav/nx_{language}_[a-z0-9_]{{1,12}}\.wav\z") || f.Size < 44 || f.Size > 8_000_000 || !Regex.IsMatch(f.Sha256 ?? "", @"\A[a-f0-9]{64}\z") || !paths.Add(f.Path))
                throw new InvalidDataException("voice_manifest");
            total += f.Size;
        }
        if (total > 128_000_000) throw new InvalidDataException("voice_manifest");
        return p;
    }
    public static async Task<Manifest> Apply(Portal portal, Manifest basis, string folder, string language, CancellationToken ct, IProgress<Transfer>? progress = null)
    {
        if (LanguagePacks.GameRunning()) throw new IOException("game_running");
        Installer.CheckAncestors(folder);
        var raw = await FreshDownloads.Get(portal.Http, $"/downloads/voices/v1/{language}.json", ct);
        // Single throws unless basis lists ElriTec-Client.exe exactly once.
        var pack = Parse(raw, portal.PublicKey, language, basis.Files.Single(f => f.Path == "ElriTec-Client.exe").Sha256);
        var staged = new List<(string Path, byte[] Bytes)>();
        long done = 0, total = pack.Files.Sum(f => f.Size);
        progress?.Report(new("voice", 0, total));
        foreach (var f in pack.Files)
        {
            var path = Installer.SafePath(folder, f.Path);
            Installer.CheckAncestors(path);
            if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("unsafe_path");
            // A file that already matches counts toward progress but is not staged.
            if (await Installer.HashMatches(path, f.Sha256, ct)) { done += f.Size; progress?.Report(new("voice", done, total)); continue; }
            progress?.Report(new("patch_download", done, total));
            var bytes = await portal.Http.GetByteArrayAsync($"/downloads/voices/v1/files/{f.Sha256}.wav", ct);
            // Convert.ToHexString returns uppercase, so the comparison ignores case.
            if (bytes.Length != f.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("voice_hash");
            // The length already equals f.Size, which is at least 44, so both four-byte slices are
            // in range.
            if (!bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8)) throw new InvalidDataException("voice_format");
            staged.Add((path, bytes)); done += f.Size; progress?.Report(new("voice", done, total));
        }
        // The game may have started while files were downloading, so this is checked again before
        // any write.
        if (LanguagePacks.GameRunning()) throw new IOException("game_running");
        foreach (var (path, bytes) in staged)
        {
            ct.ThrowIfCancellationRequested(); Installer.CheckAncestors(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temp name followed by a move with overwrite replaces each file in one step.
            // The finally block removes the temp file if the write or the move fails.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { await File.WriteAllBytesAsync(temp, bytes, ct); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        var replacements = pack.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // Basis entries whose path a pack file shares, ignoring case, are dropped in favour of the
        // pack entry. UnpackedSize is then recomputed from the merged list.
        var files = basis.Files.Where(f => !replacements.ContainsKey(f.Path)).Concat(pack.Files).ToList();
        return basis with { Files = files, UnpackedSize = files.Sum(f => f.Size) };
    }
}
