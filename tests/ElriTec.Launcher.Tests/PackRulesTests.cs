/*
 * Tests the three signed pack parsers against the client hash they are bound to. The language pack
 * is checked with a separate signature, while the map and voice packs arrive as signed envelopes.
 * Each rejection is checked by its error code.
 */
namespace ElriTec.Launcher.Tests;

public class PackRulesTests
{
    private static readonly string ExeHash = TestKey.Sha("client");
    /// <summary>
    /// Each entry gets size 100 and a hash derived from its own path, so the entries differ only by
    /// name.
    /// </summary>
    private static object[] Files(IEnumerable<string> paths) => paths.Select(p => (object)new { path = p, size = 100, sha256 = TestKey.Sha(p) }).ToArray();

    [Fact]
    public void LanguagePack_needs_every_path_version_7_and_the_client_hash()
    {
        var key = TestKey.Signer.PublicPem;
        // An empty exe means the expected client hash; language packs are JSON signed separately,
        // so Parse takes the bytes and the signature apart.
        byte[] Pack(IEnumerable<string> paths, string version = "7", string exe = "") => TestKey.Json(new { version, language = "de", clientExeSha256 = exe == "" ? ExeHash : exe, files = Files(paths) });
        var good = Pack(LanguagePacks.Paths);
        Assert.Equal(LanguagePacks.Paths.Length, LanguagePacks.Parse(good, TestKey.Signer.Sign(good), key, "de", ExeHash).Files.Count);
        // Dropping one required path, version 6, or another client's hash all give
        // language_manifest; the signature is valid each time, so the content checks alone decide.
        foreach (var bad in new[] { Pack(LanguagePacks.Paths.Skip(1)), Pack(LanguagePacks.Paths, version: "6"), Pack(LanguagePacks.Paths, exe: TestKey.Sha("other")) })
            Assert.Equal("language_manifest", Assert.Throws<InvalidDataException>(() => LanguagePacks.Parse(bad, TestKey.Signer.Sign(bad), key, "de", ExeHash)).Message);
        Assert.Equal("language_invalid", Assert.Throws<InvalidDataException>(() => LanguagePacks.ValidateLanguage("fr")).Message);
    }

    [Fact]
    public void MapPack_needs_the_lobby_rsw_gnd_and_gat()
    {
        // Map and voice packs are envelopes holding payload and signature together, so Parse takes
        // no separate signature.
        byte[] Pack(params string[] paths) => TestKey.Signer.Envelope(new { kind = "elritec-maps", revision = 1, clientExeSha256 = ExeHash, files = Files(paths) });
        Assert.Equal(4, MapPacks.Parse(Pack("data/mapnametable.txt", "data/nx_lobby.rsw", "data/nx_lobby.gnd", "data/nx_lobby.gat"), TestKey.Signer.PublicPem, ExeHash).Files.Count);
        // The same four files without nx_lobby.gat are refused as a whole.
        Assert.Equal("map_manifest", Assert.Throws<InvalidDataException>(() =>
            MapPacks.Parse(Pack("data/mapnametable.txt", "data/nx_lobby.rsw", "data/nx_lobby.gnd"), TestKey.Signer.PublicPem, ExeHash)).Message);
    }

    [Fact]
    public void VoicePack_holds_only_the_languages_own_wav_files()
    {
        byte[] Pack(string path) => TestKey.Signer.Envelope(new { kind = "elritec-quest-voices", revision = 1, language = "de", clientExeSha256 = ExeHash, files = Files([path]) });
        Assert.Single(VoicePacks.Parse(Pack("data/wav/nx_de_guide_1.wav"), TestKey.Signer.PublicPem, "de", ExeHash).Files);
        // A file named for the en language inside a pack declared as de is refused.
        Assert.Equal("voice_manifest", Assert.Throws<InvalidDataException>(() => VoicePacks.Parse(Pack("data/wav/nx_en_guide_1.wav"), TestKey.Signer.PublicPem, "de", ExeHash)).Message);
    }
}
