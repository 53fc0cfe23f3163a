/*
 * Centers the launcher window, installs a signed map pack into the game folder, and plays quest
 * voice lines that a server streams as events. MapPacks.Parse checks the RSA signature, the client
 * exe hash and every file entry. Apply downloads only files whose hashes differ and holds them all
 * in memory before writing any to disk. QuestVoiceBridge.Start checks the voice files on disk and
 * then starts Listen, which reads newline-delimited JSON events. Each event is passed on the UI
 * dispatcher to QuestVoiceSequence, which ignores old revisions and calls Replace to swap the
 * MediaPlayer.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElriTec.Launcher;

public static class LauncherPlacement
{
    /// <summary>
    /// The offset is clamped at zero, so an oversized window sits at the area's top-left corner.
    /// Example: left 100, width 1920, window 1000 gives 100+460=560. A window 2000 wide gives -40,
    /// clamped to 0, so left stays 100.
    /// </summary>
    public static (int Left, int Top) Center(int left, int top, int width, int height, int windowWidth, int windowHeight) =>
        (left + Math.Max(0, (width - windowWidth) / 2), top + Math.Max(0, (height - windowHeight) / 2));
}

public record MapPack(string Kind, int Revision, string ClientExeSha256, List<FileEntry> Files);

public static class MapPacks
{
    /// <summary>
    /// Web defaults read camelCase property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The 512,000-byte cap is checked before any parsing. The signature is checked over the raw
    /// payload bytes before the payload is deserialized. Every rejection throws
    /// InvalidDataException with a short code.
    /// </summary>
    public static MapPack Parse(byte[] bytes, string key, string exeHash)
    {
        if (bytes.Length > 512_000) throw new InvalidDataException("map_manifest");
        var signed = JsonSerializer.Deserialize<SignedRelease>(bytes, Json)
            ?? throw new InvalidDataException("map_manifest");
        var payload = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("map_signature");
        var pack = JsonSerializer.Deserialize<MapPack>(payload, Json)
            ?? throw new InvalidDataException("map_manifest");
        // The exe hash must equal the caller's hash exactly and case-sensitively, which ties the
        // pack to one client build. The pack must hold 3 to 256 files.
        if (pack.Kind != "elritec-maps" || pack.Revision < 1 || pack.ClientExeSha256 != exeHash
            || pack.Files is null || pack.Files.Count < 3 || pack.Files.Count > 256)
            throw new InvalidDataException("map_manifest");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long size = 0;
        foreach (var file in pack.Files)
        {
            // A path is accepted if it is one of the two literal paths or matches the anchored
            // pattern. The pattern allows nx_lobby rsw/gnd/gat files, plus lowercase-named rsm
            // models and bmp textures under the nx_lobby folders.
            var valid = file?.Path is "data/mapnametable.txt" or "data/texture/À¯ÀúÀÎÅÍÆäÀÌ½º/map/nx_lobby.bmp"
                || Regex.IsMatch(file?.Path ?? "", @"\Adata/(?:nx_lobby\.(?:rsw|gnd|gat)|model/nx_lobby/[a-z0-9_]+\.rsm|texture/nx_lobby/[a-z0-9_]+\.bmp)\z");
            // Each file must be 1 to 8,000,000 bytes and have a lowercase 64-hex hash. HashSet.Add
            // returns false for a path already seen, ignoring case, so duplicates are rejected.
            if (file is null || !valid || file.Size is < 1 or > 8_000_000
                || !Regex.IsMatch(file.Sha256 ?? "", @"\A[a-f0-9]{64}\z") || !paths.Add(file.Path))
                throw new InvalidDataException("map_manifest");
            size += file.Size;
        }
        // The total is capped at 128,000,000 bytes, and all three nx_lobby map files must be
        // present.
        if (size > 128_000_000 || !new[] { "data/nx_lobby.rsw", "data/nx_lobby.gnd", "data/nx_lobby.gat" }.All(paths.Contains))
            throw new InvalidDataException("map_manifest");
        return pack;
    }

    /// <summary>
    /// Single throws unless the basis lists exactly one ElriTec-Client.exe entry. Nothing is
    /// written until every missing file has downloaded and verified, so a failure partway leaves
    /// the folder unchanged.
    /// </summary>
    public static async Task<Manifest> Apply(Portal portal, Manifest basis, string folder, CancellationToken ct, IProgress<Transfer>? progress = null)
    {
        if (LanguagePacks.GameRunning()) throw new IOException("game_running");
        Installer.CheckAncestors(folder);
        var advertisement = await FreshDownloads.Get(portal.Http, "/downloads/maps/v1/current.json", ct);
        var pack = Parse(advertisement, portal.PublicKey, basis.Files.Single(f => f.Path == "ElriTec-Client.exe").Sha256);
        var staged = new List<(string Path, byte[] Bytes)>();
        long done = 0, total = pack.Files.Sum(f => f.Size);
        progress?.Report(new Transfer("maps", 0, total));
        foreach (var file in pack.Files)
        {
            var target = Installer.SafePath(folder, file.Path);
            Installer.CheckAncestors(target);
            // An existing target that is a reparse point is refused rather than written through.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("unsafe_path");
            if (await Installer.HashMatches(target, file.Sha256, ct))
            {
                done += file.Size;
                progress?.Report(new Transfer("maps", done, total));
                continue;
            }
            progress?.Report(new Transfer("patch_download", done, total));
            // Files are fetched by their hash, not by their path.
            var bytes = await portal.Http.GetByteArrayAsync($"/downloads/maps/v1/files/{file.Sha256}.bin", ct);
            // ToHexString returns uppercase, so the comparison ignores case against the lowercase
            // manifest hash.
            if (bytes.Length != file.Size || !Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("map_hash");
            staged.Add((target, bytes));
            done += file.Size;
            progress?.Report(new Transfer("maps", done, total));
        }
        // Checked again because the game may have started during the downloads.
        if (LanguagePacks.GameRunning()) throw new IOException("game_running");
        foreach (var file in staged)
        {
            ct.ThrowIfCancellationRequested();
            Installer.CheckAncestors(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
            // Each file is written to a unique temp name and then moved over the target. If the
            // write or move fails, finally removes the leftover temp file.
            var temp = file.Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, file.Bytes, ct);
                File.Move(temp, file.Path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Basis entries whose paths appear in the pack, ignoring case, are replaced by the pack's
        // entries. UnpackedSize is then summed again over the merged list.
        var paths = pack.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = basis.Files.Where(f => !paths.Contains(f.Path)).Concat(pack.Files).ToList();
        return basis with { Files = files, UnpackedSize = files.Sum(f => f.Size) };
    }
}

/// <summary>
/// The defaults let ready and ping lines omit Revision and File.
/// </summary>
public record QuestVoiceEvent(string Kind, long Revision = 0, string File = "");

/// <summary>
/// Output(null) always stops the current clip before anything new plays. Example: after Reset(5), a
/// voice event at revision 5 is ignored and one at 6 is taken. An unknown file name only stops
/// playback.
/// </summary>
public sealed class QuestVoiceSequence(IReadOnlyDictionary<string, string> files, Action<string?> output)
{
    private long revision;
    public void Reset(long baseline) { revision = baseline; output(null); }
    public void Accept(QuestVoiceEvent e)
    {
        if (e.Kind != "voice" || e.Revision <= revision) return;
        revision = e.Revision;
        output(null);
        if (e.File.Length > 0 && files.TryGetValue(e.File, out var path)) output(path);
    }
    public void Stop() => output(null);
}

public sealed class QuestVoiceBridge : IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly HttpClient http;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Completed by the first ready event. Asynchronous continuations keep the awaiting Start from
    /// running inline on Listen's path.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly QuestVoiceSequence sequence;
    private readonly Action<bool> status;
    private MediaPlayer? player;
    private Process? game;
    private bool disposed;
    /// <summary>
    /// Any exception from HasExited counts as the game not running.
    /// </summary>
    public bool GameAlive { get { try { return game is not null && !game.HasExited; } catch { return false; } } }
    public void Attach(Process process) => game = process;

    private QuestVoiceBridge(Portal portal, IReadOnlyDictionary<string, string> files, Dispatcher ui, Action<bool> statusChanged)
    {
        dispatcher = ui;
        status = statusChanged;
        // Redirects are off, and there is no overall timeout because the event stream stays open.
        // Listen applies its own time limits through tokens.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
            BaseAddress = portal.Http.BaseAddress, Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.Authorization = new("Bearer", portal.Token);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ElriTecLauncher/" + SelfUpdater.CurrentVersion);
        sequence = new(files, Replace);
    }

    /// <summary>
    /// The timestamp query varies the manifest URL on each call. Every voice file must already be
    /// on disk with a matching hash, or voice_hash is thrown. Files are keyed by file name, and Add
    /// throws on a repeated name. If no ready event arrives within 12 seconds, the bridge is
    /// disposed and voice_unavailable is thrown.
    /// </summary>
    public static async Task<QuestVoiceBridge> Start(Portal portal, Manifest basis, string folder, Dispatcher ui, Action<bool> status)
    {
        var bytes = await portal.Http.GetByteArrayAsync($"/downloads/voices/v1/de.json?voice={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        var pack = VoicePacks.Parse(bytes, portal.PublicKey, "de",
            basis.Files.Single(f => f.Path == "ElriTec-Client.exe").Sha256);
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in pack.Files)
        {
            var path = Installer.SafePath(folder, file.Path);
            Installer.CheckAncestors(path);
            if (!await Installer.HashMatches(path, file.Sha256, CancellationToken.None)) throw new InvalidDataException("voice_hash");
            paths.Add(Path.GetFileName(path), path);
        }
        var bridge = new QuestVoiceBridge(portal, paths, ui, status);
        // Not awaited, so the loop runs in the background for the bridge's lifetime.
        bridge.Listen();
        try { await bridge.ready.Task.WaitAsync(TimeSpan.FromSeconds(12)); return bridge; }
        catch { bridge.Dispose(); throw new IOException("voice_unavailable"); }
    }

    /// <summary>
    /// VerifyAccess throws off the UI thread. The old player is always stopped and closed. A new
    /// one opens only while the bridge is live and the game runs. The ReferenceEquals checks make
    /// events from a replaced player do nothing.
    /// </summary>
    private void Replace(string? file)
    {
        dispatcher.VerifyAccess();
        if (player is not null) { player.Stop(); player.Close(); player = null; }
        if (file is null || disposed || !GameAlive) return;
        var next = new MediaPlayer { Volume = 0.64 };
        player = next;
        next.MediaOpened += (_, _) => { if (ReferenceEquals(player, next) && !disposed && GameAlive) next.Play(); else next.Close(); };
        next.MediaEnded += (_, _) => { if (ReferenceEquals(player, next)) { next.Close(); player = null; } };
        next.MediaFailed += (_, _) => { if (ReferenceEquals(player, next)) { next.Close(); player = null; status(false); } };
        next.Open(new Uri(file, UriKind.Absolute));
    }

    /// <summary>
    /// Reconnects after any failure with waits of 3, 6, 12, 24 and then 30 seconds. A successful
    /// ready event resets the wait to 3.
    /// </summary>
    private async Task Listen()
    {
        var ct = lifetime.Token;
        var retrySeconds = 3;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/voice/stream");
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 10-second limit covers only the wait for response headers and is lifted once
                // they arrive.
                handshake.CancelAfter(TimeSpan.FromSeconds(10));
                using var response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, handshake.Token);
                response.EnsureSuccessStatusCode();
                handshake.CancelAfter(Timeout.InfiniteTimeSpan);
                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                var initialized = false;
                while (!ct.IsCancellationRequested)
                {
                    string? line;
                    using var heartbeat = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // If no line, pings included, arrives within 6 seconds, the read is cancelled.
                    // The catch then treats this like any other failure and reconnects.
                    heartbeat.CancelAfter(TimeSpan.FromSeconds(6));
                    line = await reader.ReadLineAsync(heartbeat.Token);
                    if (line is null) break;
                    // Lines over 512 characters end the connection.
                    if (line.Length > 512) throw new InvalidDataException("voice_event");
                    var e = JsonSerializer.Deserialize<QuestVoiceEvent>(
                        line, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                        ?? throw new InvalidDataException("voice_event");
                    // Only the first ready sets the baseline revision. A second ready, a voice
                    // event before ready, or any kind other than ping throws and forces a
                    // reconnect.
                    if (e.Kind == "ready" && !initialized)
                    {
                        initialized = true;
                        retrySeconds = 3;
                        await dispatcher.InvokeAsync(() => { if (!disposed) { sequence.Reset(e.Revision); status(true); } });
                        ready.TrySetResult();
                    }
                    else if (e.Kind == "voice" && initialized)
                        await dispatcher.InvokeAsync(() => { if (!disposed && GameAlive) sequence.Accept(e); });
                    else if (e.Kind != "ping") throw new InvalidDataException("voice_event");
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            // After a swallowed failure, the loop stops playback, reports the lost status and
            // waits before retrying.
            if (ct.IsCancellationRequested) break;
            await dispatcher.InvokeAsync(() => { if (!disposed) { sequence.Stop(); status(false); } });
            try { await Task.Delay(TimeSpan.FromSeconds(retrySeconds), ct); }
            catch (OperationCanceledException) { break; }
            // Doubling is capped at 30 seconds.
            retrySeconds = Math.Min(30, retrySeconds * 2);
        }
    }

    /// <summary>
    /// Repeat calls return at once. Cancelling lifetime ends Listen. Stop goes through Replace,
    /// which calls VerifyAccess, so Dispose must run on the UI thread.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        sequence.Stop();
        http.Dispose();
    }
}

/// <summary>
/// Holds one release entry with its file name, size and SHA-256 hash.
/// </summary>
public record LauncherRelease(string Kind, string Version, string File, long Size, string Sha256, string NotesDe, string NotesEn);
