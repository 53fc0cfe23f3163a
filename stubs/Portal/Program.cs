// Stand-in for the ElriTec portal (the game's accounts API and its signed downloads), which can't be had here.
// It serves and signs what it finds in a content folder, keeps sessions in memory, and is not the real server.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace StandInPortal;

public record GameAccount(string Username, int AccountId, bool IsGm, string GameLanguage, bool Available);
public record MasterAccount(long Id, string Username, string Password, List<GameAccount> Accounts);
public record FileEntry(string Path, long Size, string Sha256);
public record Credentials(string? Username, string? Password);
public record Selection(int AccountId);
public record LanguageChoice(string? Language);

public static class Program
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly List<ChannelWriter<string>> listeners = [];
    private static long revision;

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        _ = Task.Run(() => { while (Console.ReadLine() is { } line) if (line.Trim().Length > 0) Announce(line.Trim()); });
        await app.RunAsync();
    }

    /// <summary>Sends a quest voice event for this file name to every open voice stream.</summary>
    public static void Announce(string file)
    {
        var line = JsonSerializer.Serialize(new { kind = "voice", revision = Interlocked.Increment(ref revision), file }, Json);
        lock (listeners) foreach (var listener in listeners) listener.TryWrite(line);
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var content = Path.GetFullPath(builder.Configuration["content"] ?? throw new ArgumentException("--content <folder> is required"));
        var app = builder.Build();
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signing-key.pem")));
        byte[] Sign(byte[] data) => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        byte[] Envelope(object payload)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
            return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(Sign(bytes)) });
        }
        byte[] SignatureText(byte[] data) => System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(data)));

        // Every download by its path under /downloads/: bytes made here, or a file of the content folder.
        var downloads = new Dictionary<string, object>(StringComparer.Ordinal);
        var client = Files(Path.Combine(content, "client"));
        var exeHash = client.FirstOrDefault(f => f.Entry.Path == "ElriTec-Client.exe").Entry?.Sha256 ?? "";
        if (client.Count > 0)
        {
            var package = Path.Combine(Path.GetTempPath(), "elritec-stand-in-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (var (entry, full) in client) zip.CreateEntryFromFile(full, entry.Path);
            app.Lifetime.ApplicationStopped.Register(() => File.Delete(package));
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = "2025.07.16", clientDate = "2025-07-16", language = "en", package = "ElriTec-2025-07-16.zip",
                size = new FileInfo(package).Length, sha256 = Hash(package), unpackedSize = client.Sum(f => f.Entry.Size), files = client.Select(f => f.Entry),
            }, Json);
            downloads["public-v2/manifest.json"] = manifest;
            downloads["public-v2/manifest.sig"] = SignatureText(manifest);
            downloads["ElriTec-2025-07-16.zip"] = package;
            foreach (var (entry, full) in client) downloads["public-v2/files/" + entry.Path] = full;
        }
        foreach (var language in new[] { "de", "en" })
        {
            var files = Files(Path.Combine(content, "languages", language));
            if (files.Count > 0)
            {
                var pack = JsonSerializer.SerializeToUtf8Bytes(new { version = "7", language, clientExeSha256 = exeHash, files = files.Select(f => f.Entry) }, Json);
                downloads[$"languages/v7/{language}/manifest.json"] = pack;
                downloads[$"languages/v7/{language}/manifest.sig"] = SignatureText(pack);
                foreach (var (entry, full) in files) downloads[$"languages/v7/{language}/files/{entry.Path}"] = full;
            }
            // Served for both languages, with no files where voices/<language>/ holds none, as every language apply reads it.
            var voices = Files(Path.Combine(content, "voices", language));
            downloads[$"voices/v1/{language}.json"] = Envelope(new { kind = "elritec-quest-voices", revision = 1, language, clientExeSha256 = exeHash, files = voices.Select(f => f.Entry) });
            foreach (var (entry, full) in voices) downloads[$"voices/v1/files/{entry.Sha256}.wav"] = full;
        }
        var maps = Files(Path.Combine(content, "maps"));
        if (maps.Count > 0)
        {
            downloads["maps/v1/current.json"] = Envelope(new { kind = "elritec-maps", revision = 1, clientExeSha256 = exeHash, files = maps.Select(f => f.Entry) });
            foreach (var (entry, full) in maps) downloads[$"maps/v1/files/{entry.Sha256}.bin"] = full;
        }
        var releases = Files(Path.Combine(content, "launcher"))
            .Select(f => (f.Entry, f.Full, Version: System.Text.RegularExpressions.Regex.Match(f.Entry.Path, @"^ElriTec-Launcher-(\d+\.\d+\.\d+)-win-x64\.exe$").Groups[1].Value))
            .Where(f => f.Version.Length > 0).OrderBy(f => Version.Parse(f.Version)).ToList();
        if (releases.Count > 0)
        {
            var (entry, full, version) = releases[^1];
            downloads["launcher/stable.json"] = Envelope(new
            {
                kind = "elritec-launcher-update", version, file = entry.Path, size = entry.Size, sha256 = entry.Sha256,
                notesDe = $"Launcher {version}", notesEn = $"Launcher {version}",
            });
            downloads["launcher/" + entry.Path] = full;
        }
        foreach (var (entry, full) in Files(Path.Combine(content, "client-components"))) downloads["client-components/" + entry.Path] = full;

        app.MapGet("/downloads/{**path}", (string path) => downloads.GetValueOrDefault(path) switch
        {
            byte[] bytes => Results.Bytes(bytes, path.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true),
            string file => Results.File(file, "application/octet-stream", enableRangeProcessing: true),
            _ => Results.NotFound(),
        });

        // The accounts API: tokens are random and held in memory.
        var accounts = JsonSerializer.Deserialize<List<MasterAccount>>(File.ReadAllBytes(Path.Combine(content, "accounts.json")), Json) ?? [];
        var masterTokens = new ConcurrentDictionary<string, MasterAccount>();
        var gameTokens = new ConcurrentDictionary<string, (MasterAccount Master, int AccountId)>();
        var logins = 0;
        static IResult Error(int status, string code) => Results.Json(new { detail = code }, statusCode: status);
        static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static long Expires() => DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds();
        static string Bearer(HttpRequest request) => request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
        MasterAccount? Master(HttpRequest request) => masterTokens.GetValueOrDefault(Bearer(request));
        GameAccount? Game(HttpRequest request)
        {
            if (!gameTokens.TryGetValue(Bearer(request), out var owner)) return null;
            lock (accounts) return owner.Master.Accounts.First(a => a.AccountId == owner.AccountId);
        }
        object View(MasterAccount master) { lock (accounts) return new { master = new { master.Id, master.Username }, accounts = master.Accounts.ToList(), canCreateGameAccounts = false }; }
        object User(GameAccount account) => new { account.Username, account.AccountId, account.IsGm, account.GameLanguage };

        app.MapPost("/api/master/login", (Credentials login) =>
        {
            if (string.IsNullOrEmpty(login.Username)) return Error(400, "username_format");
            if (string.IsNullOrEmpty(login.Password)) return Error(400, "password_format");
            var master = accounts.FirstOrDefault(a => a.Username.Equals(login.Username, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
            if (master is null) return Error(401, "invalid_credentials");
            var token = NewToken();
            masterTokens[token] = master;
            lock (accounts) return Results.Json(new { token, expires = Expires(), master = new { master.Id, master.Username }, accounts = master.Accounts.ToList(), canCreateGameAccounts = false });
        });
        app.MapGet("/api/master/me", (HttpRequest request) => Master(request) is { } master ? Results.Json(View(master)) : Error(401, "session_expired"));
        app.MapPost("/api/master/select", (HttpRequest request, Selection selection) =>
        {
            if (Master(request) is not { } master) return Error(401, "session_expired");
            GameAccount? account;
            lock (accounts) account = master.Accounts.FirstOrDefault(a => a.AccountId == selection.AccountId);
            if (account is null) return Error(403, "account_not_owned");
            if (!account.Available) return Error(403, "account_unavailable");
            var token = NewToken();
            gameTokens[token] = (master, account.AccountId);
            return Results.Json(new { token, expires = Expires(), user = User(account) });
        });
        app.MapPost("/api/master/logout", (HttpRequest request) =>
            masterTokens.TryRemove(Bearer(request), out _) ? Results.Json(new { }) : Error(401, "session_expired"));
        app.MapPost("/api/master/web-link", (HttpRequest request) =>
            Master(request) is null ? Error(401, "session_expired") : Results.Json(new { code = NewToken() }));
        app.MapGet("/api/me", (HttpRequest request) => Game(request) is { } account ? Results.Json(User(account)) : Error(401, "session_expired"));
        app.MapPost("/api/language", (HttpRequest request, LanguageChoice choice) =>
        {
            if (!gameTokens.TryGetValue(Bearer(request), out var owner)) return Error(401, "session_expired");
            if (choice.Language is not ("de" or "en")) return Error(400, "language_invalid");
            lock (accounts)
            {
                var index = owner.Master.Accounts.FindIndex(a => a.AccountId == owner.AccountId);
                owner.Master.Accounts[index] = owner.Master.Accounts[index] with { GameLanguage = choice.Language };
            }
            return Results.Json(new { language = choice.Language });
        });
        app.MapPost("/api/game/login", (HttpRequest request) =>
        {
            if (Game(request) is not { } account) return Error(401, "session_expired");
            var packet = new byte[64];
            RandomNumberGenerator.Fill(packet.AsSpan(4, 4));
            RandomNumberGenerator.Fill(packet.AsSpan(12, 4));
            BitConverter.TryWriteBytes(packet.AsSpan(0, 2), (ushort)0x0ac4);
            BitConverter.TryWriteBytes(packet.AsSpan(2, 2), (ushort)packet.Length);
            BitConverter.TryWriteBytes(packet.AsSpan(8, 4), account.AccountId);
            Interlocked.Increment(ref logins);
            return Results.Json(new { packet = Convert.ToBase64String(packet), accountId = account.AccountId });
        });
        app.MapGet("/api/status", () => Results.Json(new { online = true, players = logins }));
        app.MapGet("/api/voice/stream", async (HttpContext context) =>
        {
            if (Game(context.Request) is null) { await Error(401, "session_expired").ExecuteAsync(context); return; }
            var events = Channel.CreateUnbounded<string>();
            lock (listeners) listeners.Add(events.Writer);
            try
            {
                context.Response.ContentType = "application/x-ndjson";
                var next = JsonSerializer.Serialize(new { kind = "ready", revision = Interlocked.Read(ref revision) }, Json);
                while (!context.RequestAborted.IsCancellationRequested)
                {
                    await context.Response.WriteAsync(next + "\n", context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                    using var ping = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                    ping.CancelAfter(TimeSpan.FromSeconds(3));
                    try { next = await events.Reader.ReadAsync(ping.Token); }
                    catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested) { next = "{\"kind\":\"ping\"}"; }
                }
            }
            catch (OperationCanceledException) { }
            finally { lock (listeners) listeners.Remove(events.Writer); }
        });
        return app;
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static List<(FileEntry Entry, string Full)> Files(string folder) => !Directory.Exists(folder) ? [] :
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(full => (new FileEntry(Path.GetRelativePath(folder, full).Replace('\\', '/'), new FileInfo(full).Length, Hash(full)), full)).ToList();
}
