/*
 * Integration tests that drive the launcher's own classes end to end against a portal that StandIn
 * starts for each test and disposes through await using. StandIn supplies the content (Write
 * before Start), scratch game folders (Folder) and signed-in sessions (SignIn). Errors are
 * compared by the code string in each exception's Message.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace ElriTec.Launcher.Tests;

/// <summary>Each job of the launcher through its own classes against the stand-in portal; one at a time, as they share Preferences.Root.</summary>
public class PortalJobTests
{
    /// <summary>
    /// Returns the message of the expected exception type; that message holds the error code each
    /// assertion compares.
    /// </summary>
    private static async Task<string> Fails<T>(Func<Task> call) where T : Exception => (await Assert.ThrowsAsync<T>(call)).Message;

    /// <summary>
    /// Fetches the manifest and installs into a fresh ElriTec folder under a StandIn scratch
    /// folder; several tests start from this installed state.
    /// </summary>
    private static async Task<(Manifest Manifest, string Folder)> Installed(StandIn standIn, Portal portal)
    {
        var manifest = await portal.GetManifest();
        var folder = Path.Combine(standIn.Folder(), "ElriTec");
        await new Installer(portal).Install(manifest, folder, new Reports<Transfer>(), default);
        return (manifest, folder);
    }

    [Fact]
    public async Task Sign_in_choose_an_account_set_its_language_and_sign_out()
    {
        await using var standIn = await new StandIn().Start();
        var master = standIn.Portal();
        // A wrong password and an empty username come back as InvalidOperationException with the
        // portal's code as message.
        Assert.Equal("invalid_credentials", await Fails<InvalidOperationException>(() => master.Call<MasterLogin>("/api/master/login", new { Username = "alice", Password = "wrong" }, true)));
        Assert.Equal("username_format", await Fails<InvalidOperationException>(() => master.Call<MasterLogin>("/api/master/login", new { Username = "", Password = "secret" }, true)));
        // The master token is stored on this client, which the following /api/master/me call
        // relies on.
        master.Token = (await master.Call<MasterLogin>("/api/master/login", new { Username = "alice", Password = "secret" }, true)).Token;
        var view = await master.Call<MasterView>("/api/master/me");
        Assert.Equal(["alice_main", "alice_old"], view.Accounts.Select(a => a.Username));
        var session = await master.Call<Session>("/api/master/select", new { accountId = 2000001 }, true);
        // The game session token goes into a second client, so master and game calls authenticate
        // independently.
        var game = standIn.Portal(session.Token);
        Assert.Equal(2000001, (await game.Call<User>("/api/me")).AccountId);
        // 2000003 is not in this master's account list, while 2000002 is listed but unavailable;
        // each gives its own 403 code.
        Assert.Equal("account_not_owned", await Fails<InvalidOperationException>(() => master.Call<Session>("/api/master/select", new { accountId = 2000003 }, true)));
        Assert.Equal("account_unavailable", await Fails<InvalidOperationException>(() => master.Call<Session>("/api/master/select", new { accountId = 2000002 }, true)));
        await game.Call<LanguagePreference>("/api/language", new { language = "de" }, true);
        Assert.Equal("de", (await game.Call<User>("/api/me")).GameLanguage);
        // After logout the master token no longer opens /api/master/me.
        await master.Call<JsonElement>("/api/master/logout", null, true);
        Assert.Equal("session_expired", await Fails<InvalidOperationException>(() => master.Call<MasterView>("/api/master/me")));
        Assert.True((await game.Call<ServerStatus>("/api/status")).Online);
    }

    [Fact]
    public async Task Install_writes_every_file_applies_English_and_refuses_a_folder_that_is_not_empty()
    {
        await using var standIn = await new StandIn().Start();
        var portal = standIn.Portal();
        var (manifest, folder) = await Installed(standIn, portal);
        var localized = await LanguagePacks.Apply(portal, manifest, folder, "en", default);
        await new Installer(portal).Verify(localized, folder, new Reports<Transfer>(), default);
        // Installing again over the same, now filled folder is refused with folder_not_empty.
        Assert.Equal("folder_not_empty", await Fails<IOException>(() => new Installer(portal).Install(manifest, folder, new Reports<Transfer>(), default)));
    }

    [Fact]
    public async Task Install_resumes_a_partial_download_and_refuses_a_wrong_one()
    {
        await using var standIn = await new StandIn().Start();
        var portal = standIn.Portal();
        var manifest = await portal.GetManifest();
        var package = await portal.Http.GetByteArrayAsync("/downloads/" + manifest.Package);
        // The partial download lives under Preferences.Root/Downloads, named by the archive's
        // SHA-256; seeding it with the first half of the real package makes Install resume from
        // there.
        var partial = Path.Combine(Preferences.Root, "Downloads", manifest.Sha256 + ".zip.part");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        File.WriteAllBytes(partial, package[..(package.Length / 2)]);
        var reports = new Reports<Transfer>();
        var folder = Path.Combine(standIn.Folder(), "ElriTec");
        await new Installer(portal).Install(manifest, folder, reports, default);
        // The download stage's progress has to pass the half already on disk, and Verify then
        // confirms the installed files.
        Assert.True(reports.All.First(r => r.Stage == "download").Done > package.Length / 2);
        await new Installer(portal).Verify(manifest, folder, reports, default);

        // A part file of full length but all zeros has to fail the archive hash check rather than
        // be unpacked.
        File.WriteAllBytes(partial, new byte[package.Length]);
        Assert.Equal("archive_hash", await Fails<InvalidDataException>(() => new Installer(portal).Install(manifest, Path.Combine(standIn.Folder(), "ElriTec"), reports, default)));
    }

    [Fact]
    public async Task Verify_finds_a_changed_file_and_UpdateConnectionFiles_restores_a_deleted_one()
    {
        await using var standIn = await new StandIn().Start();
        var portal = standIn.Portal();
        var (manifest, folder) = await Installed(standIn, portal);
        var exe = Path.Combine(folder, "ElriTec-Client.exe");
        var bytes = File.ReadAllBytes(exe);
        // Flipping one bit of byte 1000 leaves the size unchanged, so the mismatch can only come
        // from the hash.
        bytes[1000] ^= 1;
        File.WriteAllBytes(exe, bytes);
        Assert.Equal("file_mismatch: ElriTec-Client.exe", await Fails<InvalidDataException>(() => new Installer(portal).Verify(manifest, folder, new Reports<Transfer>(), default)));

        File.Delete(Path.Combine(folder, "data", "clientinfo.xml"));
        // UpdateConnectionFiles recreates the deleted clientinfo.xml with the expected content.
        await new Installer(portal).UpdateConnectionFiles(manifest, folder);
        Assert.Equal(StandIn.ClientInfo, File.ReadAllText(Path.Combine(folder, "data", "clientinfo.xml")));
    }

    [Fact]
    public async Task Game_language_writes_the_language_map_and_voice_files_once()
    {
        await using var standIn = await new StandIn().Start();
        var portal = standIn.Portal();
        var (manifest, folder) = await Installed(standIn, portal);
        var localized = await LanguagePacks.Apply(portal, manifest, folder, "de", default);
        Assert.Equal("de", localized.Language);
        // The message table comes from the de language pack, nx_lobby.gat from the map pack and
        // the de guide voice from the voice pack.
        Assert.Equal("de: data/msgstringtable.txt", File.ReadAllText(Path.Combine(folder, "data", "msgstringtable.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "data", "nx_lobby.gat")) && File.Exists(Path.Combine(folder, "data", "wav", "nx_de_guide_1.wav")));
        await new Installer(portal).Verify(localized, folder, new Reports<Transfer>(), default);

        var again = new Reports<Transfer>();
        await LanguagePacks.Apply(portal, manifest, folder, "de", default, again);
        // Applying the same language again must not report any patch_download stage.
        Assert.DoesNotContain(again.All, r => r.Stage == "patch_download");
    }

    [Fact]
    public async Task Launcher_update_is_staged_when_newer_and_skipped_when_current()
    {
        await using (var standIn = new StandIn())
        {
            standIn.Write("launcher/ElriTec-Launcher-9.9.9-win-x64.exe", "launcher 9.9.9");
            // Versions are compared as numbers: 9.10.0 is newer than 9.9.9, which a string compare
            // would order the other way.
            standIn.Write("launcher/ElriTec-Launcher-9.10.0-win-x64.exe", "launcher 9.10.0");
            var portal = (await standIn.Start()).Portal();
            var update = await SelfUpdater.Prepare(portal, new Progress<int>(), default);
            try
            {
                Assert.Equal("9.10.0", update!.Release.Version);
                // Prepare stages the payload and the signed release file in update.Stage; the test
                // deletes that folder itself.
                Assert.Equal("launcher 9.10.0", File.ReadAllText(Path.Combine(update.Stage, "payload.exe")));
                Assert.Equal("9.10.0", SelfUpdater.Parse(File.ReadAllBytes(Path.Combine(update.Stage, "release.json")), portal.PublicKey).Version);
            }
            finally { if (update is not null) Directory.Delete(update.Stage, true); }
        }
        await using (var standIn = new StandIn())
        {
            standIn.Write($"launcher/ElriTec-Launcher-{SelfUpdater.CurrentVersion}-win-x64.exe", "this launcher");
            var portal = (await standIn.Start()).Portal();
            // A published release equal to the running version gives null, meaning nothing to
            // stage.
            Assert.Null(await SelfUpdater.Prepare(portal, new Progress<int>(), default));
        }
    }

    [Fact]
    public async Task Play_delivers_the_portals_login_packet_to_the_direct_client_and_restores_clientinfo()
    {
        await using var standIn = await new StandIn().Start();
        var (_, game) = await standIn.SignIn();
        var folder = standIn.Folder(("data/clientinfo.xml", StandIn.ClientInfo));
        var info = Path.Combine(folder, "data", "clientinfo.xml");
        // In a folder that holds only clientinfo.xml, EnsureClient fails with direct_client_size
        // and leaves no ElriTec-Direct.exe behind.
        Assert.Equal("direct_client_size", await Fails<InvalidDataException>(() => DirectLogin.EnsureClient(game, folder)));
        Assert.False(File.Exists(Path.Combine(folder, "ElriTec-Direct.exe")));

        var client = Path.Combine(folder, "direct-client.sh");
        // The fake client writes its arguments one per line to a .tmp file and renames it to
        // .args, so the polling below never reads a half-written file. Setting the Unix file mode
        // ties this test to a Unix-like system.
        File.WriteAllText(client, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
        File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var login = new DirectLogin(folder);
        using var process = login.Start(client, folder, "alice_main", game, 2000001);
        // Polls for up to 200 × 50 ms, which is 10 seconds.
        for (var i = 0; i < 200 && !File.Exists(client + ".args"); i++) await Task.Delay(50);
        var nonce = File.ReadAllLines(client + ".args").Single(a => a.StartsWith("-t:"))[3..];
        var port = int.Parse(XDocument.Load(info).Root!.Element("connection")!.Element("port")!.Value);
        Assert.Equal("127.0.0.1", XDocument.Load(info).Root!.Element("connection")!.Element("address")!.Value);

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        // A 135-byte request: type and length in the first four bytes, the username at offset 9
        // and the nonce from the -t: argument at offset 92.
        var request = new byte[135];
        BinaryPrimitives.WriteUInt16LittleEndian(request, 0x0825);
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(2), 135);
        Encoding.ASCII.GetBytes("alice_main").CopyTo(request, 4 + 5);
        Encoding.ASCII.GetBytes(nonce).CopyTo(request, 4 + 88);
        var stream = tcp.GetStream();
        await stream.WriteAsync(request);
        var reply = new byte[64];
        // The reply is the portal's 64-byte login packet passed through, with the same type and
        // account id at bytes 8–11.
        await stream.ReadExactlyAsync(reply);
        Assert.Equal(0x0ac4, BinaryPrimitives.ReadUInt16LittleEndian(reply));
        Assert.Equal(2000001, BinaryPrimitives.ReadInt32LittleEndian(reply.AsSpan(8)));
        await login.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        // Once the login completes, the original clientinfo.xml has been restored.
        Assert.Equal(StandIn.ClientInfo, File.ReadAllText(info));
    }

    [Fact]
    public async Task Donation_link_leads_to_the_portal_with_a_one_use_code_and_is_restored()
    {
        await using var standIn = await new StandIn().Start();
        var (master, _) = await standIn.SignIn();
        // Each file holds the link once: after a Spenden line in the text table, and
        // base64-encoded in the CSV row.
        var folder = standIn.Folder(("data/msgstringtable.txt", "Spenden#\r\nhttps://rathena.org/board/clients/donations/#\r\n"),
            ("data/msgstringtable.csv", "1," + Convert.ToBase64String("https://rathena.org/board/clients/donations/"u8) + "\r\n"));
        var text = Path.Combine(folder, "data", "msgstringtable.txt");
        var table = Path.Combine(folder, "data", "msgstringtable.csv");
        var originals = new[] { File.ReadAllBytes(text), File.ReadAllBytes(table) };
        using (var bridge = new DonationBridge(folder, master))
        {
            // While the bridge exists, both files point at its local URL.
            Assert.Contains(bridge.LocalUrl, File.ReadAllText(text));
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes(bridge.LocalUrl)), File.ReadAllText(table));
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var found = await http.GetAsync(bridge.LocalUrl);
            Assert.Equal(HttpStatusCode.Found, found.StatusCode);
            // The local URL answers with a 302 to the donate page carrying a 43-character
            // base64url login code; any other path gives 404.
            Assert.Matches("^https://game\\.example/donate/#login=[A-Za-z0-9_-]{43}$", found.Headers.Location!.OriginalString);
            using var other = await http.GetAsync(new Uri(new Uri(bridge.LocalUrl), "/charge/other"));
            Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
        }
        // Disposing the bridge restores both files byte for byte.
        Assert.Equal(originals, new[] { File.ReadAllBytes(text), File.ReadAllBytes(table) });
        using (var rejected = new DonationBridge(folder, () => Task.FromResult(new WebLink("rejected"))))
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
            // With a code source that yields "rejected", every request, repeated here twice, is
            // redirected to the bare donate page without a login code.
            for (var request = 0; request < 2; request++)
            {
                using var fallback = await http.GetAsync(rejected.LocalUrl);
                Assert.Equal("https://game.example/donate/", fallback.Headers.Location!.OriginalString);
            }
        }
    }
}
