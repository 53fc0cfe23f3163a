/*
 * Checks SelfUpdater's three guards. Parse reads a signed update envelope and must match the file
 * name to the version, check the signature and cap the size. IsNewer compares versions.
 * ValidateStage accepts only one shape of staging folder. Refusals surface as
 * InvalidDataException, whose message is a fixed code.
 */
namespace ElriTec.Launcher.Tests;

public class SelfUpdaterTests
{
    /// <summary>
    /// Anonymous manifest whose file name carries the same version as its version field; passing
    /// another file name breaks that match.
    /// </summary>
    private static object Release(string file = "ElriTec-Launcher-1.2.3-win-x64.exe") => new
    {
        kind = "elritec-launcher-update", version = "1.2.3", file, size = 10, sha256 = TestKey.Sha("exe"), notesDe = "Neu", notesEn = "New",
    };

    [Fact]
    public void Parse_refuses_a_file_of_another_version_a_bad_signature_and_an_oversized_envelope()
    {
        var key = TestKey.Signer.PublicPem;
        Assert.Equal("1.2.3", SelfUpdater.Parse(TestKey.Signer.Envelope(Release()), key).Version);
        Assert.Equal("update_manifest", Assert.Throws<InvalidDataException>(() => SelfUpdater.Parse(TestKey.Signer.Envelope(Release("ElriTec-Launcher-1.2.4-win-x64.exe")), key)).Message);
        Assert.Equal("update_signature", Assert.Throws<InvalidDataException>(() => SelfUpdater.Parse(TestKey.Stranger.Envelope(Release()), key)).Message);
        // A 32,001-byte buffer of zeros is refused as oversized, so the size cap is below 32,001
        // bytes.
        Assert.Equal("update_manifest_size", Assert.Throws<InvalidDataException>(() => SelfUpdater.Parse(new byte[32_001], key)).Message);
    }

    [Fact]
    public void IsNewer_compares_versions_by_number()
    {
        // Compared as text, "1.0.9" would rank above "1.0.10", so this passes only when each part
        // is compared as a number.
        Assert.True(SelfUpdater.IsNewer("1.0.10", "1.0.9"));
        // Equal versions do not count as newer.
        Assert.False(SelfUpdater.IsNewer("1.0.9", "1.0.9"));
    }

    [Fact]
    public void ValidateStage_accepts_only_a_32_hex_folder_directly_in_its_root()
    {
        // The "N" format yields 32 hex digits with no dashes, the folder name ValidateStage
        // accepts.
        var name = Guid.NewGuid().ToString("N");
        Assert.Equal(Path.Combine(SelfUpdater.Root, name), SelfUpdater.ValidateStage(Path.Combine(SelfUpdater.Root, name)));
        // The same name outside SelfUpdater.Root is refused, as is a non-hex name directly under
        // it.
        Assert.Throws<InvalidDataException>(() => SelfUpdater.ValidateStage(Path.Combine(Path.GetTempPath(), name)));
        Assert.Throws<InvalidDataException>(() => SelfUpdater.ValidateStage(Path.Combine(SelfUpdater.Root, "stage")));
    }
}
