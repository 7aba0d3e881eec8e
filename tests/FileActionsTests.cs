/*
 * Tests call the file custom actions directly with a Session whose CustomActionData is a
 * comma-separated list, then check both the returned ActionResult and what is left on disk under a
 * temporary folder. Success and failure cases of one action share a test, so later calls see the
 * state that earlier calls left behind.
 */
using System;
using System.IO;
using System.Threading;
using WeldaRel;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

// The custom actions share process-wide state (the scheduler's last error, SCHTASKS_DIR), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FileActionsTests : IDisposable
{
    // Listed in tests/products.txt, which MSI_PRODUCTS names in the test command.
    internal const string Installed = "{11111111-2222-3333-4444-555555555555}";
    internal const string NotInstalled = "{99999999-2222-3333-4444-555555555555}";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own fresh folder, which
    /// Dispose removes with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("weldarel").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Make(string relative)
    {
        return Directory.CreateDirectory(Path.Combine(root, relative)).FullName;
    }

    [Fact]
    public void LaunchAppStartsTheProgramWithItsArguments()
    {
        string marker = Path.Combine(root, "launched");
        // The data is "program,argument", and the program may still be running when LaunchApp
        // returns, so the marker file can appear later.
        Assert.Equal(ActionResult.Success, CustomActions.LaunchApp(new Session("/usr/bin/touch," + marker)));
        // Polls up to 100 times at 100 ms, about 10 seconds in all, for the marker to appear.
        for (int i = 0; i < 100 && !File.Exists(marker); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(marker));

        // One field and three fields both fail, so exactly two are expected.
        Assert.Equal(ActionResult.Failure, CustomActions.LaunchApp(new Session("/usr/bin/touch")));
        Assert.Equal(ActionResult.Failure, CustomActions.LaunchApp(new Session("/usr/bin/touch,a,b")));
    }

    [Fact]
    public void DeleteFilesRemovesBothFoldersAndParentsLeftEmpty()
    {
        string a = Make("p/a/inner"), b = Make("q/b");
        Make("q/other");
        // The trailing slash on the first folder must not matter; p goes too because removing p/a
        // empties it, while q stays because q/other is still in it.
        Assert.Equal(ActionResult.Success, CustomActions.DeleteFiles(new Session(root + "/p/a/," + b)));
        Assert.False(Directory.Exists(Path.Combine(root, "p")));
        Assert.False(Directory.Exists(b));
        Assert.True(Directory.Exists(Path.Combine(root, "q/other")));

        Assert.Equal(ActionResult.Failure, CustomActions.DeleteFiles(new Session(b)));
        Make("q/b");
        // a is already gone, so the call fails, and b must survive: nothing is deleted when one of
        // the folders is missing.
        Assert.Equal(ActionResult.Failure, CustomActions.DeleteFiles(new Session(a + "," + b)));
        Assert.True(Directory.Exists(b));
    }

    [Fact]
    public void DeleteFilesIfProductUninstalledDeletesOnlyWhenNoRelatedProduct()
    {
        string a = Make("u/a"), b = Make("u/b");
        // The first field is the product code; an installed product yields NotExecuted, and a bad
        // or absent code yields Failure, and none of these touch the folders.
        Assert.Equal(ActionResult.NotExecuted, CustomActions.DeleteFilesIfProductUninstalled(new Session(Installed + "," + a + "," + b)));
        Assert.Equal(ActionResult.Failure, CustomActions.DeleteFilesIfProductUninstalled(new Session("not-a-guid," + a + "," + b)));
        Assert.Equal(ActionResult.Failure, CustomActions.DeleteFilesIfProductUninstalled(new Session(a + "," + b)));
        Assert.True(Directory.Exists(a) && Directory.Exists(b));

        Assert.Equal(ActionResult.Success, CustomActions.DeleteFilesIfProductUninstalled(new Session(NotInstalled + "," + a + "," + b)));
        Assert.False(Directory.Exists(Path.Combine(root, "u")));
    }

    [Fact]
    public void ValidateSymLinksRemovesLinksAndKeepsRealFolders()
    {
        string temp = Make("v/data/Temp"), outside = Make("outside"), other = Make("other");
        File.WriteAllText(Path.Combine(Make("v/data/Temp/keep"), "file"), "");
        Directory.CreateSymbolicLink(Path.Combine(temp, "link"), outside);
        Directory.CreateSymbolicLink(Path.Combine(temp, "keep/inner"), other);
        // keep/up points back at Temp, which makes a loop inside the tree being scanned.
        Directory.CreateSymbolicLink(Path.Combine(temp, "keep/up"), temp);
        Directory.CreateSymbolicLink(Path.Combine(outside, "beyond"), other);

        // A base folder, then the segments that name root/v/data/Temp.
        Assert.Equal(ActionResult.Success, CustomActions.ValidateSymLinks(new Session(root + ",v,data,Temp/")));
        Assert.Equal(new[] { "keep" }, Array.ConvertAll(Directory.GetFileSystemEntries(temp), Path.GetFileName));
        Assert.Equal(new[] { "file" }, Array.ConvertAll(Directory.GetFileSystemEntries(Path.Combine(temp, "keep")), Path.GetFileName));
        // The links are removed but not their targets, and beyond, which lies outside the scanned
        // tree, is left alone.
        Assert.True(Directory.Exists(outside) && Directory.Exists(other));
        Assert.True(Directory.Exists(Path.Combine(outside, "beyond")));

        // A missing folder counts as nothing to clean.
        Assert.Equal(ActionResult.Success, CustomActions.ValidateSymLinks(new Session(root + ",missing,Temp/")));
    }

    [Fact]
    public void GetSymLinksListsLinksWithoutFollowingThemAndNoRealFolder()
    {
        string top = Make("top"), target = Make("target");
        Make("top/real/sub");
        Directory.CreateSymbolicLink(Path.Combine(target, "inner"), Make("elsewhere"));
        Directory.CreateSymbolicLink(Path.Combine(top, "outer"), target);

        // Only top/outer is listed: neither the real folder nor target/inner, which is reached
        // through outer, appears.
        Assert.Equal(new[] { top + "/outer" }, CustomActions.GetSymLinks(top));
        Assert.Throws<DirectoryNotFoundException>(() => CustomActions.GetSymLinks(Path.Combine(root, "missing")));
    }

    [Fact]
    public void NormalizePathKeepsRootsAndSharesWhole()
    {
        Assert.Equal("/", Tools.NormalizePath("/"));
        Assert.EndsWith(@"\\server\share", Tools.NormalizePath(@"\\server\share"));
    }
}
