/*
 * Installs and checks a client package described by a signed JSON manifest. ParseManifest verifies
 * the RSA signature and the manifest's bounds, and its result feeds Install, Verify and
 * UpdateConnectionFiles. Install downloads the package into a resumable .part file, checks the
 * archive hash, and extracts each entry into a staging folder inside the target while checking its
 * size and hash. It then moves the staged items into the target, moving them back if any move
 * fails. SafePath and CheckAncestors are the shared guards against path escape and redirected
 * directories.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElriTec.Launcher;

/// <summary>
/// The portal's Http client is used with relative "/downloads/..." URIs, so it must carry a base
/// address.
/// </summary>
public class Installer(Portal portal)
{
    /// <summary>
    /// The signature is checked over the raw bytes before deserializing, so every field read
    /// afterwards comes from signed content; key is a PEM-encoded RSA public key.
    /// </summary>
    public static Manifest ParseManifest(byte[] bytes, byte[] signature, string key)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key);
        if (!rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("manifest_signature");
        var manifest = JsonSerializer.Deserialize<Manifest>(bytes, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException();
        // The package name must be a bare zip file name with no slash, because it is appended
        // straight to "/downloads/"; sizes are capped at 20 GB packed and 30 GB unpacked, with at
        // most 50,000 files.
        if (manifest.ClientDate != "2025-07-16" || manifest.Language != "en" || !Regex.IsMatch(manifest.Package, @"^[a-zA-Z0-9_.\-]+\.zip$") || manifest.Size < 1 || manifest.Size > 20_000_000_000 || manifest.UnpackedSize < 1 || manifest.UnpackedSize > 30_000_000_000 || manifest.Files.Count > 50_000) throw new InvalidDataException("manifest_format");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var item in manifest.Files)
        {
            SafePath(Path.GetTempPath(), item.Path);
            // Names compare case-insensitively, so "Data/a.txt" and "data/A.txt" count as
            // duplicates, as they would collide on a case-insensitive file system.
            if (!names.Add(item.Path) || item.Size < 0 || !Regex.IsMatch(item.Sha256, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("manifest_format");
            // checked makes an overflowing total throw OverflowException instead of wrapping past
            // the size cap.
            total = checked(total + item.Size);
        }
        // The listed sizes must add up exactly, e.g. files of 10 and 20 bytes require UnpackedSize
        // 30, and the client executable must be listed.
        if (total != manifest.UnpackedSize || !Regex.IsMatch(manifest.Sha256, "^[a-fA-F0-9]{64}$") || !names.Contains("ElriTec-Client.exe")) throw new InvalidDataException("manifest_format");
        return manifest;
    }

    /// <summary>
    /// Accepts only relative paths with forward slashes, rejecting backslashes, colons (drive
    /// letters, alternate streams) and rooted paths.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || Path.IsPathRooted(relative) || relative.Contains(':')) throw new InvalidDataException("unsafe_path");
        // Empty segments (leading, trailing or double slashes), "." and "..", trailing dots or
        // spaces that Windows strips, invalid characters and device names such as "nul.txt" are
        // all rejected.
        foreach (var part in relative.Split('/')) if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("unsafe_path");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // A separator is appended to the root so that a sibling like "C:\gamesX" does not pass as
        // being inside "C:\games".
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("unsafe_path");
        return full;
    }

    /// <summary>
    /// Walks from the path up to the drive root; levels that don't exist yet are skipped, and an
    /// existing junction or symlink at any level throws, so writes cannot be redirected elsewhere.
    /// </summary>
    public static void CheckAncestors(string path)
    {
        for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent)
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("unsafe_path");
    }

    public async Task Install(Manifest m, string folder, IProgress<Transfer> progress, CancellationToken ct)
    {
        folder = Path.GetFullPath(folder);
        CheckAncestors(folder);
        // The target must be missing or empty.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any()) throw new IOException("folder_not_empty");
        // A drive root has no parent and is refused.
        if (Directory.GetParent(folder)?.FullName is null) throw new IOException("unsafe_path");
        await WindowsInstallation.EnsureWritable(folder, ct);
        var downloads = Path.Combine(Preferences.Root, "Downloads");
        Directory.CreateDirectory(downloads);
        CheckAncestors(downloads);
        // The partial file is named by the archive hash, so a resumed download only continues the
        // same package.
        var partial = Path.Combine(downloads, m.Sha256 + ".zip.part");
        if (File.Exists(partial) && (File.GetAttributes(partial) & FileAttributes.ReparsePoint) != 0) throw new IOException("unsafe_path");
        // For example, Size 5 GB and UnpackedSize 8 GB need just over 13.1 GB free.
        if (new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace < m.UnpackedSize + m.Size + 128_000_000) throw new IOException("disk_space");
        var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        // A partial file longer than the package cannot be valid, so it is discarded and the
        // download restarts.
        if (existing > m.Size) { File.Delete(partial); existing = 0; }
        // A partial file that is already full length skips the download; the hash check below
        // still applies.
        if (existing < m.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/downloads/" + m.Package);
            if (existing > 0) request.Headers.Range = new(existing, null);
            using var response = await portal.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                // A 206 reply must start exactly at the bytes already held and report the full
                // package length, or the appended bytes would be misaligned.
                if (response.Content.Headers.ContentRange is not { } range || range.From != existing || range.Length != m.Size) throw new InvalidDataException("download_range");
            }
            else if (response.StatusCode == HttpStatusCode.OK) existing = 0;
            else throw new InvalidDataException("download_status");
            await using var output = new FileStream(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            var buffer = new byte[1 << 20]; int n;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                // Checked before writing, so the partial file never grows past the package size.
                if (existing + n > m.Size) throw new InvalidDataException("download_size");
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                existing += n;
                progress.Report(new Transfer("download", existing, m.Size));
            }
            if (existing != m.Size) throw new IOException("download_incomplete");
        }
        progress.Report(new Transfer("archive", 0, 1));
        // A bad hash deletes the partial file so the next attempt starts fresh rather than
        // resuming corrupt data.
        if (!await HashMatches(partial, m.Sha256, ct)) { File.Delete(partial); throw new InvalidDataException("archive_hash"); }
        // The stage lives inside the target, so the final moves stay on one volume.
        var stage = Path.Combine(folder, ".elritec-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            using var archive = ZipFile.OpenRead(partial);
            var expected = m.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long unpacked = 0;
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var dest = SafePath(stage, entry.FullName);
                // Each entry must be listed, appear once, declare the listed length and not be a
                // Unix symlink (file type 0xA000 in the high 16 bits of the external attributes).
                if (!expected.TryGetValue(entry.FullName, out var f) || !seen.Add(entry.FullName) || entry.Length != f.Size || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("archive_entries");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                await using var source = entry.Open();
                // CreateNew throws if the file already exists, a second guard against duplicate
                // names.
                await using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 17, true))
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[1 << 17]; var bytesRead = 0; long entrySize = 0;
                    while ((bytesRead = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        entrySize += bytesRead;
                        // This counts the bytes actually decompressed, not just the length the
                        // header declares.
                        if (entrySize > f.Size) throw new InvalidDataException("archive_size");
                        hash.AppendData(buffer, 0, bytesRead);
                        await output.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    }
                    if (entrySize != f.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("file_mismatch: " + f.Path);
                }

                unpacked += f.Size;
                progress.Report(new Transfer("extract", unpacked, m.UnpackedSize));
            }
            // Every listed file must have been extracted.
            if (seen.Count != expected.Count) throw new InvalidDataException("archive_entries");
            File.WriteAllText(Path.Combine(stage, "elritec-install.json"), JsonSerializer.Serialize(new { version = m.Version, updatePackageSha256 = m.Sha256, installedAtUtc = DateTimeOffset.UtcNow }));
            // Ancestors are rechecked just before moving, since they may have changed during
            // extraction.
            CheckAncestors(folder);
            ct.ThrowIfCancellationRequested();
            var moved = new List<string>();
            try
            {
                // false sorts before true, so the install record is moved last and only appears
                // once everything else is in place.
                foreach (var item in Directory.EnumerateFileSystemEntries(stage).OrderBy(p => Path.GetFileName(p) == "elritec-install.json").ToList())
                {
                    var target = Path.Combine(folder, Path.GetFileName(item));
                    if (Directory.Exists(item)) Directory.Move(item, target); else File.Move(item, target);
                    moved.Add(target);
                }
            }
            catch
            {
                // Moves already-placed items back into the stage in reverse order, leaving the
                // target as it was; the finally block then deletes the stage.
                foreach (var item in moved.AsEnumerable().Reverse())
                {
                    var target = Path.Combine(stage, Path.GetFileName(item));
                    if (Directory.Exists(item)) Directory.Move(item, target); else File.Move(item, target, false);
                }
                throw;
            }
        }
        finally { if (Directory.Exists(stage)) { CheckAncestors(stage); Directory.Delete(stage, true); } }
        // Only reached on success; after a failure the partial file is kept for the next attempt.
        File.Delete(partial);
    }

    /// <summary>
    /// Refreshes three fixed files one by one; Single throws if a path is missing from the manifest
    /// or listed twice with exactly the same spelling.
    /// </summary>
    public async Task UpdateConnectionFiles(Manifest m, string folder, CancellationToken ct = default)
    {
        CheckAncestors(folder);
        string[] files = ["data/clientinfo.xml", "data/luafiles514/lua files/service_korea/ExternalSettings_kr.lub", "data/luafiles514/lua files/service_korea/ExternalSettings_kr_sak.lub"];
        foreach (var rel in files)
        {
            var f = m.Files.Single(x => x.Path == rel);
            // Each file is fully buffered in memory, hence the 1 MB cap.
            if (f.Size > 1_000_000) throw new InvalidDataException("connection_file_size");
            var dest = SafePath(folder, rel); CheckAncestors(Path.GetDirectoryName(dest)!);
            if (File.Exists(dest) && (File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0) throw new IOException("unsafe_path");
            // A file whose hash already matches is left untouched.
            if (await HashMatches(dest, f.Sha256, ct)) continue;
            // Each path segment is escaped on its own so that the slashes survive, for example
            // "lua files" becomes "lua%20files".
            var bytes = await portal.Http.GetByteArrayAsync("/downloads/public-v2/files/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)) + "?sha256=" + f.Sha256, ct);
            if (bytes.Length != f.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("connection_file_hash");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The bytes are written to a temp file and then moved over the destination in one
            // step; finally removes the temp file if the write or move failed.
            var temp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { await File.WriteAllBytesAsync(temp, bytes, ct); File.Move(temp, dest, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Returns false for a missing file; the hex comparison ignores case.
    /// </summary>
    public static async Task<bool> HashMatches(string path, string expected, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return false;
        await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(s, ct)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rechecks every listed file and stops at the first mismatch, naming it in the exception;
    /// progress counts verified bytes against UnpackedSize.
    /// </summary>
    public async Task Verify(Manifest m, string folder, IProgress<Transfer> progress, CancellationToken ct)
    {
        CheckAncestors(folder);
        long done = 0;
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = SafePath(folder, f.Path); CheckAncestors(Path.GetDirectoryName(path)!);
            // Reparse points and wrong lengths fail before any hashing, so the costly hash runs
            // only on plausible files.
            var ok = File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 && new FileInfo(path).Length == f.Size;
            if (ok) ok = await HashMatches(path, f.Sha256, ct);
            if (!ok) throw new InvalidDataException("file_mismatch: " + f.Path);
            done += f.Size; progress.Report(new Transfer("verify", done, m.UnpackedSize));
        }
    }
}
