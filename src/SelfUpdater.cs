/*
 * Checks for, downloads, verifies and installs a newer launcher build through a per-update stage
 * folder under Root. Prepare fetches an RSA-signed manifest, checks it with Parse, and streams the
 * executable into a new stage folder while hashing it. Begin copies the running launcher into that
 * folder as a helper and starts it; the helper runs Apply, which waits for the original process if
 * it is still running, swaps the executable with File.Replace and starts the new build. The new
 * build calls Acknowledge to write healthy.txt, and without it Apply restores the .previous
 * backup. ValidateStage guards every stage path the steps exchange.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElriTec.Launcher;

public static class SelfUpdater
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
    public static string Root => Path.Combine(Preferences.Root, "LauncherUpdates");

    /// <summary>
    /// The envelope holds a base64 payload and signature; the signature is checked with the PEM
    /// public key (RSA, PKCS#1 v1.5, SHA-256) before the payload is deserialized or any field is
    /// read. Every rejection throws InvalidDataException with a short code.
    /// </summary>
    public static LauncherRelease Parse(byte[] envelope, string key)
    {
        // Same 32,000-byte cap that PrepareCore enforces while reading, so a stored envelope is
        // held to it again when Apply re-reads it.
        if (envelope.Length > 32_000) throw new InvalidDataException("update_manifest_size");
        SignedRelease? signed = JsonSerializer.Deserialize<SignedRelease>(envelope, Json);
        if (signed == null) throw new InvalidDataException("update_manifest");
        byte[] payload = Convert.FromBase64String(signed.Payload), signature = Convert.FromBase64String(signed.Signature);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(key);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("update_signature");
        LauncherRelease release = JsonSerializer.Deserialize<LauncherRelease>(payload, Json) ?? throw new InvalidDataException("update_manifest");
        // Version must be three numeric parts of up to four digits each, and File is derived from
        // it: version 2.1.0 requires "ElriTec-Launcher-2.1.0-win-x64.exe". Size must be 1 to
        // 250,000,000, Sha256 64 lowercase hex characters, and each notes text at most 2,000
        // characters.
        if (release.Kind != "elritec-launcher-update" || !Regex.IsMatch(release.Version ?? "", @"^\d{1,4}\.\d{1,4}\.\d{1,4}$") ||
            !Version.TryParse(release.Version, out _) || release.File != "ElriTec-Launcher-" + release.Version + "-win-x64.exe" ||
            release.Size is < 1 or > 250_000_000 || !Regex.IsMatch(release.Sha256 ?? "", "^[a-f0-9]{64}$") ||
            (release.NotesDe?.Length ?? 0) > 2_000 || (release.NotesEn?.Length ?? 0) > 2_000) throw new InvalidDataException("update_manifest");
        return release;
    }

    /// <summary>
    /// Compares numerically per part, so "1.10.0" is newer than "1.9.0"; throws on text
    /// System.Version cannot parse.
    /// </summary>
    public static bool IsNewer(string available, string current) => Version.Parse(available) > Version.Parse(current);
    /// <summary>
    /// A path that does not exist passes; an existing file that is a reparse point (symlink or
    /// junction) is refused after Installer's ancestor check.
    /// </summary>
    public static void CheckPath(string path) { Installer.CheckAncestors(path); if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("unsafe_path"); }

    /// <summary>
    /// Accepts only a direct child of Root named with 32 lowercase hex characters, the Guid "N"
    /// form PrepareCore creates, and returns the normalized full path for callers to use instead of
    /// their input.
    /// </summary>
    public static string ValidateStage(string stage)
    {
        string full = Path.GetFullPath(stage), root = Path.GetFullPath(Root);
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(full), "^[a-f0-9]{32}$")) throw new InvalidDataException("update_stage");
        CheckPath(full);
        return full;
    }

    /// <summary>
    /// Uses the portal's client and key with default limits; the internal overload lets callers
    /// supply their own limits.
    /// </summary>
    public static Task<PreparedUpdate?> Prepare(Portal portal, IProgress<int> progress, CancellationToken ct)
        => Prepare(portal.Http, portal.PublicKey, progress, ct, UpdateLimits.Default);
    /// <summary>
    /// Runs on the thread pool; the result is null when the published release is not newer than
    /// this build.
    /// </summary>
    internal static Task<PreparedUpdate?> Prepare(HttpClient http, string key, IProgress<int> progress, CancellationToken ct, UpdateLimits limits) => Task.Run(() => PrepareCore(http, key, progress, ct, limits), ct);

    /// <summary>
    /// While complete is false, the finally removes the stage folder, so any failure after its
    /// creation leaves no partial stage. Cancellation caused only by the internal timers, not by
    /// ct, is turned into a TimeoutException.
    /// </summary>
    private static async Task<PreparedUpdate?> PrepareCore(HttpClient http, string key, IProgress<int> progress, CancellationToken ct, UpdateLimits limits)
    {
        string? stage = null;
        bool complete = false;
        try
        {
            // Prunes old stages before creating a new one.
            Cleanup();
            ct.ThrowIfCancellationRequested();
            byte[] envelope;
            using (var manifestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                manifestTimeout.CancelAfter(limits.Manifest);
                // A random query value and no-cache header keep caches from returning an older
                // manifest.
                using var request = new HttpRequestMessage(HttpMethod.Get, "/downloads/launcher/stable.json?check=" + Guid.NewGuid().ToString("N"));
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                // Headers-only completion lets the body be read in chunks, so the size cap is
                // applied while streaming rather than after buffering all of it.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, manifestTimeout.Token);
                response.EnsureSuccessStatusCode();
                using var manifestContent = await response.Content.ReadAsStreamAsync(manifestTimeout.Token);
                using var memory = new MemoryStream();
                byte[] chunk = new byte[4096];
                int manifestRead;
                while ((manifestRead = await manifestContent.ReadAsync(chunk, manifestTimeout.Token)) > 0)
                {
                    // Checked before writing: with 31,000 bytes held and a 4,096-byte chunk,
                    // 35,096 exceeds 32,000 and the read stops.
                    if (memory.Length + manifestRead > 32_000) throw new InvalidDataException("update_manifest_size");
                    memory.Write(chunk, 0, manifestRead);
                }
                envelope = memory.ToArray();
            }
            LauncherRelease release = Parse(envelope, key);
            // No stage exists yet here, so returning null leaves nothing to clean.
            if (!IsNewer(release.Version, CurrentVersion)) return null;

            progress.Report(0);
            CheckPath(Root);
            Directory.CreateDirectory(Root);
            stage = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            // The signed envelope is stored verbatim so Apply verifies the signature again itself.
            await File.WriteAllBytesAsync(Path.Combine(stage, "release.json"), envelope, ct);
            // timeout bounds the whole download; headersTimeout, linked to it, bounds only the
            // wait for response headers.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(limits.Total);
            using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            headersTimeout.CancelAfter(limits.Headers);
            using var download = await http.GetAsync("/downloads/launcher/" + release.File, HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token);
            download.EnsureSuccessStatusCode();
            // Disarms the headers timer once headers have arrived, so it cannot fire during the
            // body.
            headersTimeout.CancelAfter(Timeout.InfiniteTimeSpan);
            // A declared length must equal the signed size; without the header the read loop
            // enforces the size.
            if (download.Content.Headers.ContentLength is { } length && length != release.Size) throw new InvalidDataException("update_size");
            using var content = await download.Content.ReadAsStreamAsync(timeout.Token);
            using FileStream output = new(Path.Combine(stage, "payload.exe"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 131_072, true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] block = new byte[128 * 1024];
            long total = 0;
            int read, lastPercent = 0;
            using var idleTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            while (true)
            {
                // Re-armed before every chunk, so a single read or write stalling longer than
                // limits.Idle cancels the download even while the total time remains.
                idleTimeout.CancelAfter(limits.Idle);
                read = await content.ReadAsync(block, idleTimeout.Token);
                if (read == 0) break;
                total += read;
                // Stops as soon as more bytes than the signed size have arrived.
                if (total > release.Size) throw new InvalidDataException("update_size");
                hash.AppendData(block, 0, read);
                await output.WriteAsync(block.AsMemory(0, read), idleTimeout.Token);
                // Size is at least 1 after Parse, so no division by zero; 50,000,000 of
                // 200,000,000 gives 25, reported only when it changes.
                int percent = (int)(total * 100 / release.Size);
                if (percent != lastPercent) { lastPercent = percent; progress.Report(percent); }
            }
            // ToHexString yields uppercase, so the comparison with the lowercase signed hash
            // ignores case.
            if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("update_hash");
            complete = true;
            return new PreparedUpdate(stage, release);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) { throw new TimeoutException("update_timeout", ex); }
        finally { if (stage != null && !complete) RemovePartial(stage); }
    }

    /// <summary>
    /// Deletes only the two files PrepareCore writes and then the folder non-recursively, so a
    /// folder holding anything else stays; IOException and UnauthorizedAccessException are ignored.
    /// </summary>
    private static void RemovePartial(string stage)
    {
        try
        {
            ValidateStage(stage);
            foreach (string file in new[] { "release.json", "payload.exe" })
            {
                string path = Path.Combine(stage, file);
                CheckPath(path);
                if (File.Exists(path)) File.Delete(path);
            }
            Directory.Delete(stage, false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes a stage only if its last write is over seven days old, it has no subfolders and
    /// every file is in the owned list; any other stage is skipped, and an error on one stage skips
    /// just that stage.
    /// </summary>
    private static void Cleanup()
    {
        try
        {
            CheckPath(Root);
            if (!Directory.Exists(Root)) return;
            // Every file the update flow writes: PrepareCore's two, Begin's helper and request,
            // Acknowledge's healthy.txt and Apply's result.json.
            string[] owned = { "release.json", "payload.exe", "update-host.exe", "request.json", "healthy.txt", "result.json" };
            foreach (string stage in Directory.EnumerateDirectories(Root))
            {
                try
                {
                    ValidateStage(stage);
                    if (Directory.GetLastWriteTimeUtc(stage) > DateTime.UtcNow.AddDays(-7)) continue;
                    string[] files = Directory.GetFiles(stage);
                    if (Directory.GetDirectories(stage).Length > 0 || files.Any(f => !owned.Contains(Path.GetFileName(f)))) continue;
                    foreach (string file in files) { CheckPath(file); File.Delete(file); }
                    Directory.Delete(stage, false);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidDataException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static Task Begin(PreparedUpdate update) => Task.Run(() => BeginCore(update));

    /// <summary>
    /// Creating and deleting a marker file first fails here if the install folder is not writable,
    /// before a helper is started. The running file's hash becomes the expected previous hash, and
    /// the running executable is copied into the stage as update-host.exe, so the copy, not the
    /// running file, performs the replacement.
    /// </summary>
    private static async Task BeginCore(PreparedUpdate update)
    {
        string stage = ValidateStage(update.Stage);
        string target = Environment.ProcessPath ?? throw new IOException("update_target");
        CheckPath(target);
        string directory = Path.GetDirectoryName(target)!;
        string marker = Path.Combine(directory, ".elritec-write-" + Guid.NewGuid().ToString("N"));
        try { using var test = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
        finally { if (File.Exists(marker)) File.Delete(marker); }
        using var process = Process.GetCurrentProcess();
        using FileStream input = File.OpenRead(target);
        string previous = Convert.ToHexString(await SHA256.HashDataAsync(input)).ToLowerInvariant();
        string helper = Path.Combine(stage, "update-host.exe");
        File.Copy(target, helper, false);
        // Process id plus start time identify this process even if the id is later reused; Apply
        // compares both.
        var request = new UpdateRequest(target, process.Id, process.StartTime.ToUniversalTime().Ticks, previous);
        await File.WriteAllTextAsync(Path.Combine(stage, "request.json"), JsonSerializer.Serialize(request, Json));
        if (Process.Start(new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = stage, ArgumentList = { "--apply-launcher-update", stage } }) == null) throw new IOException("update_helper");
    }

    /// <summary>
    /// Returns 2 for a rejected stage path without writing anything, 1 after a failure recorded in
    /// result.json, and 0 after the new build confirmed it started.
    /// </summary>
    public static async Task<int> Apply(string directory)
    {
        string stage;
        try { stage = ValidateStage(directory); } catch { return 2; }
        UpdateRequest? request = null;
        bool replaced = false, parentGone = false;
        Process? restarted = null;
        string backup = "", temporary = "";
        try
        {
            using Portal portal = new();
            byte[] envelope = await File.ReadAllBytesAsync(Path.Combine(stage, "release.json"));
            LauncherRelease release = Parse(envelope, portal.PublicKey);
            // The helper is a copy of the old build, so CurrentVersion here is the version being
            // replaced.
            if (!IsNewer(release.Version, CurrentVersion)) throw new InvalidDataException("update_not_newer");
            string requestJson = await File.ReadAllTextAsync(Path.Combine(stage, "request.json"));
            request = JsonSerializer.Deserialize<UpdateRequest>(requestJson, Json) ?? throw new InvalidDataException("update_request");
            request = request with { Target = Path.GetFullPath(request.Target) };
            // The target must be an .exe outside the stage folder.
            if (!request.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || request.Target.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("update_target");
            CheckPath(request.Target);
            CheckPath(Path.Combine(stage, "payload.exe"));
            // The previous hash must match either this helper's own file or the target.
            if (!await Installer.HashMatches(Environment.ProcessPath!, request.PreviousHash, CancellationToken.None) && !await Installer.HashMatches(request.Target, request.PreviousHash, CancellationToken.None)) throw new InvalidDataException("update_previous_hash");
            string payload = Path.Combine(stage, "payload.exe");
            if (new FileInfo(payload).Length != release.Size || !await Installer.HashMatches(payload, release.Sha256, CancellationToken.None)) throw new InvalidDataException("update_hash");
            FileVersionInfo exeVersion = FileVersionInfo.GetVersionInfo(payload);
            if ($"{exeVersion.FileMajorPart}.{exeVersion.FileMinorPart}.{exeVersion.FileBuildPart}" != release.Version) throw new InvalidDataException("update_exe_version");
            Process? parent = null;
            // GetProcessById throws ArgumentException for an id with no process, which counts as
            // already exited.
            try { parent = Process.GetProcessById(request.ParentId); } catch (ArgumentException) { }
            if (parent != null)
            {
                using (parent)
                {
                    // A mismatch in start time or main module path means the id now belongs to
                    // another process. WaitAsync throws TimeoutException after 45 seconds,
                    // reaching the failure path with parentGone still false.
                    if (parent.StartTime.ToUniversalTime().Ticks != request.ParentStart || !string.Equals(parent.MainModule?.FileName, request.Target, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("update_parent");
                    await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));
                }
            }
            parentGone = true;
            CheckPath(request.Target);
            // Rechecked after the parent has exited, immediately before replacement.
            if (!await Installer.HashMatches(request.Target, request.PreviousHash, CancellationToken.None)) throw new InvalidDataException("update_previous_hash");
            backup = request.Target + ".previous";
            // The copy gets a random suffix and is hashed again before it replaces the target.
            temporary = request.Target + ".next-" + Guid.NewGuid().ToString("N");
            CheckPath(backup);
            File.Copy(payload, temporary, false);
            if (!await Installer.HashMatches(temporary, release.Sha256, CancellationToken.None)) throw new InvalidDataException("update_hash");
            // Moves the new file into place and keeps the old one as target plus ".previous".
            File.Replace(temporary, request.Target, backup);
            replaced = true;
            // The new build is expected to call Acknowledge for this stage when it receives this
            // argument.
            ProcessStartInfo probe = new(request.Target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(request.Target)! };
            probe.ArgumentList.Add("--launcher-update-health");
            probe.ArgumentList.Add(stage);
            restarted = Process.Start(probe) ?? throw new IOException("update_restart");
            DateTime until = DateTime.UtcNow.AddSeconds(45);
            bool healthy = false;
            // Polls every 250 ms for up to 45 seconds; success needs healthy.txt to contain
            // exactly the release version while the new process is still running, and its exit
            // ends the wait as a failure.
            while (DateTime.UtcNow < until)
            {
                string ack = Path.Combine(stage, "healthy.txt");
                string? acknowledged = null;
                try { if (File.Exists(ack)) acknowledged = await File.ReadAllTextAsync(ack); } catch (IOException) { } // still being written by the new launcher
                if (acknowledged == release.Version && !restarted.HasExited) { healthy = true; break; }
                if (restarted.HasExited) break;
                await Task.Delay(250);
            }
            if (!healthy) throw new IOException("update_start_failed");
            await File.WriteAllTextAsync(Path.Combine(stage, "result.json"), JsonSerializer.Serialize(new { status = "success", version = release.Version }, Json));
            return 0;
        }
        catch (Exception ex)
        {
            // After a swap, the new process is killed, the backup's hash checked and the backup
            // moved back (rolled_back). Whenever the parent has exited and the target again
            // matches the previous hash, the old launcher is restarted with a failure flag. Any
            // error during this yields recovery_required.
            string status = "failed";
            try
            {
                if (replaced && request != null)
                {
                    if (restarted != null && !restarted.HasExited) { restarted.Kill(); await restarted.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)); }
                    CheckPath(backup);
                    CheckPath(request.Target);
                    if (!await Installer.HashMatches(backup, request.PreviousHash, CancellationToken.None)) throw new IOException("rollback_hash");
                    // A null backup name means no further backup is kept.
                    File.Replace(backup, request.Target, null);
                    status = "rolled_back";
                }
                if (parentGone && request != null && await Installer.HashMatches(request.Target, request.PreviousHash, CancellationToken.None))
                {
                    ProcessStartInfo restore = new(request.Target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(request.Target) };
                    restore.ArgumentList.Add("--launcher-update-failed");
                    Process.Start(restore);
                }
            }
            catch { status = "recovery_required"; }
            await File.WriteAllTextAsync(Path.Combine(stage, "result.json"), JsonSerializer.Serialize(new { status, error = ex.GetType().Name, detail = ex.Message }, Json));
            return 1;
        }
        finally { restarted?.Dispose(); if (temporary != "" && File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Run by the new build; it writes healthy.txt only if the request's target is its own
    /// executable path, and Apply compares the written text with the release version.
    /// </summary>
    public static void Acknowledge(string directory)
    {
        string stage = ValidateStage(directory);
        var request = JsonSerializer.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(stage, "request.json")), Json)!;
        if (!string.Equals(Path.GetFullPath(request.Target), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("update_target");
        File.WriteAllText(Path.Combine(stage, "healthy.txt"), CurrentVersion);
    }
}
