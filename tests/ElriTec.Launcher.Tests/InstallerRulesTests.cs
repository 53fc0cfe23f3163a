/*
 * Tests two Installer rules: the parsing of the client manifest, which must be signed by the
 * expected key and describe the expected client, and the guard that maps a manifest-relative path
 * into the install folder.
 */
namespace ElriTec.Launcher.Tests;

public class InstallerRulesTests
{
    /// <summary>
    /// Builds a manifest with one file entry; clientDate and the file name are varied to reach the
    /// format checks.
    /// </summary>
    private static byte[] Manifest(string clientDate = "2025-07-16", string exe = "ElriTec-Client.exe") => TestKey.Json(new
    {
        version = "1", clientDate, language = "en", package = "client.zip", size = 10, sha256 = TestKey.Sha("zip"),
        unpackedSize = 3, files = new[] { new { path = exe, size = 3, sha256 = TestKey.Sha("exe") } },
    });

    [Fact]
    public void ParseManifest_accepts_a_signed_manifest_and_refuses_a_wrong_signature_another_date_or_no_client()
    {
        var key = TestKey.Signer.PublicPem;
        var bytes = Manifest();
        Assert.Equal("client.zip", Installer.ParseManifest(bytes, TestKey.Signer.Sign(bytes), key).Package);
        Assert.Equal("manifest_signature", Assert.Throws<InvalidDataException>(() => Installer.ParseManifest(bytes, TestKey.Stranger.Sign(bytes), key)).Message);
        // A different client date and a file list without the client executable both give
        // manifest_format, even though each carries a valid signature.
        foreach (var other in new[] { Manifest(clientDate: "2025-07-17"), Manifest(exe: "Other.exe") })
            Assert.Equal("manifest_format", Assert.Throws<InvalidDataException>(() => Installer.ParseManifest(other, TestKey.Signer.Sign(other), key)).Message);
    }

    [Fact]
    public void SafePath_refuses_paths_that_leave_the_folder_or_that_Windows_reads_otherwise()
    {
        var root = Path.GetTempPath();
        Assert.Equal(Path.Combine(root, "data", "x.txt"), Installer.SafePath(root, "data/x.txt"));
        // Rejected in turn: climbing above the root, a backslash separator, the reserved device
        // name CON and a trailing dot.
        foreach (var relative in new[] { "data/../../x", "data\\x", "data/CON.txt", "data/x." })
            Assert.Equal("unsafe_path", Assert.Throws<InvalidDataException>(() => Installer.SafePath(root, relative)).Message);
    }
}
