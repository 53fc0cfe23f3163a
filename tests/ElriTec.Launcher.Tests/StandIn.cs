/*
 * StandIn builds a content folder with accounts, client files, language packs, maps and a voice
 * file. It then hosts StandInPortal.Program on it in process. Start must run before Portal or
 * SignIn, since they read Address from the running app. Every Portal handed out and every folder
 * made is recorded, and DisposeAsync releases them in order: portals, app, then folders.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;

namespace ElriTec.Launcher.Tests;

/// <summary>The stand-in portal hosted in process on a content folder laid out as the README describes.</summary>
sealed class StandIn : IAsyncDisposable
{
    public const string ClientInfo = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<clientinfo>\n  <connection>\n    <address>game.example</address>\n    <port>6900</port>\n  </connection>\n</clientinfo>\n";
    private readonly List<string> folders = [];
    private readonly List<Portal> portals = [];
    private WebApplication? app;
    public string Content { get; }
    public Uri Address { get; private set; } = null!;

    public StandIn()
    {
        // Content is made through Folder, so it is deleted with the other folders on disposal.
        Content = Folder();
        // Alice has one available and one unavailable account, and bob has a single GM account
        // with German as game language.
        Write("accounts.json", """
            [{"id":1,"username":"alice","password":"secret","accounts":[
              {"username":"alice_main","accountId":2000001,"isGm":false,"gameLanguage":"en","available":true},
              {"username":"alice_old","accountId":2000002,"isGm":false,"gameLanguage":"en","available":false}]},
             {"id":2,"username":"bob","password":"hunter2","accounts":[
              {"username":"bob_main","accountId":2000003,"isGm":true,"gameLanguage":"de","available":true}]}]
            """);
        // Three million random bytes, so the client file's content differs for each StandIn
        // instance.
        Write("client/ElriTec-Client.exe", RandomNumberGenerator.GetBytes(3_000_000));
        Write("client/data/clientinfo.xml", ClientInfo);
        Write("client/data/luafiles514/lua files/service_korea/ExternalSettings_kr.lub", "settings");
        Write("client/data/luafiles514/lua files/service_korea/ExternalSettings_kr_sak.lub", "settings sak");
        foreach (var language in new[] { "de", "en" })
            foreach (var path in LanguagePacks.Paths) Write($"languages/{language}/{path}", $"{language}: {path}");
        foreach (var path in new[] { "data/mapnametable.txt", "data/nx_lobby.rsw", "data/nx_lobby.gnd", "data/nx_lobby.gat" }) Write("maps/" + path, "map " + path);
        // A minimal WAV header: "RIFF", four zero bytes, "WAVE", then 64 zero bytes.
        Write("voices/de/data/wav/nx_de_guide_1.wav", [.. "RIFF"u8, 0, 0, 0, 0, .. "WAVE"u8, .. new byte[64]]);
        // A file named by DirectLogin.ClientHash that holds only a short text, not an executable.
        Write($"client-components/{DirectLogin.ClientHash}.exe", "not the direct client");
    }

    /// <summary>A new temp folder holding these text files, deleted with the stand-in.</summary>
    public string Folder(params (string Path, string Text)[] files)
    {
        // A GUID suffix keeps parallel tests from sharing a folder.
        var folder = Path.Combine(Path.GetTempPath(), "elritec-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        folders.Add(folder);
        foreach (var (path, text) in files) Put(Path.Combine(folder, path), Encoding.UTF8.GetBytes(text));
        return folder;
    }

    public void Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));
    public void Write(string relative, byte[] bytes) => Put(Path.Combine(Content, relative), bytes);
    private static void Put(string path, byte[] bytes)
    {
        // Parent folders are created first because relative paths such as "client/data/..." are
        // nested.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public async Task<StandIn> Start()
    {
        // Port 0 lets the system pick a free port, so the real address is read back from app.Urls
        // after start.
        app = StandInPortal.Program.Build(["--content", Content, "--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Address = new Uri(app.Urls.Single());
        return this;
    }

    /// <summary>A launcher Portal aimed at the stand-in, as a fresh MainWindow holds one; disposed with the stand-in.</summary>
    public Portal Portal(string? token = null)
    {
        var portal = new Portal { Token = token };
        // Address is only set once Start has run.
        portal.Http.BaseAddress = Address;
        portals.Add(portal);
        return portal;
    }

    /// <summary>Signs alice in and selects her main account, as MainWindow does.</summary>
    public async Task<(Portal Master, Portal Game)> SignIn()
    {
        var master = Portal();
        // The master token returned by login is set on the same Portal before it calls select.
        master.Token = (await master.Call<MasterLogin>("/api/master/login", new { Username = "alice", Password = "secret" }, true)).Token;
        // 2000001 is alice_main, her available account; its session token goes to a second Portal,
        // which is returned as Game.
        var session = await master.Call<Session>("/api/master/select", new { accountId = 2000001 }, true);
        return (master, Portal(session.Token));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var portal in portals) portal.Dispose();
        if (app is not null) await app.DisposeAsync();
        // Folders are deleted last, after the app that serves Content is disposed.
        foreach (var folder in folders) Directory.Delete(folder, true);
    }
}

/// <summary>Keeps every progress report, in order.</summary>
sealed class Reports<T> : IProgress<T>
{
    public List<T> All { get; } = [];
    /// <summary>
    /// The lock guards the List, which is not thread-safe, when reports arrive from several
    /// threads.
    /// </summary>
    public void Report(T value) { lock (All) All.Add(value); }
}
