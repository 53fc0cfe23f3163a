/*
 * Runs WindowsInstallation against fresh temp folders, checking that EnsureWritable leaves a
 * created folder empty. It also checks that PrepareDefaultFolder returns 2 for a non-default
 * folder and creates nothing.
 */
namespace ElriTec.Launcher.Tests;

public class WindowsInstallationTests
{
    [Fact]
    public async Task EnsureWritable_creates_a_new_folder_and_leaves_it_empty()
    {
        var folder = Path.Combine(Path.GetTempPath(), "elritec-" + Guid.NewGuid().ToString("N"));
        try
        {
            await WindowsInstallation.EnsureWritable(folder, default);
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void PrepareDefaultFolder_refuses_any_other_folder_and_creates_nothing()
    {
        var folder = Path.Combine(Path.GetTempPath(), "elritec-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(2, WindowsInstallation.PrepareDefaultFolder(folder));
        // The return code alone is not enough: the folder must also not exist afterwards.
        Assert.False(Directory.Exists(folder));
    }
}
