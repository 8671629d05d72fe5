/*
 * Checks FileDeleteHelper on real files in a temporary folder. It covers single deletes and their
 * false or thrown result for bad input, forced deletes of read-only files with a result per file,
 * and a delete plan that skips missing paths before deleting what it listed.
 */
using MagicView.Helpers;

namespace MagicView.Tests;

public class FileDeleteHelperTests
{
    [Fact]
    public void DeleteFile_RemovesTheFile()
    {
        using var dir = new TempFolder();
        var path = dir.File("a.jpg");
        File.WriteAllText(path, "x");

        Assert.True(FileDeleteHelper.DeleteFile(path));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void DeleteFile_ReportsAMissingFileOrThrowsWhenAsked()
    {
        using var dir = new TempFolder();
        Assert.False(FileDeleteHelper.DeleteFile(dir.File("gone.jpg")));
        // A whitespace-only path is also reported as false rather than as an exception.
        Assert.False(FileDeleteHelper.DeleteFile(" "));
        Assert.Throws<FileNotFoundException>(() => FileDeleteHelper.DeleteFile(dir.File("gone.jpg"), throwOnError: true));
    }

    [Fact]
    public void ForceDelete_RemovesReadOnlyFiles()
    {
        using var dir = new TempFolder();
        var path = dir.File("ro.jpg");
        File.WriteAllText(path, "x");
        new FileInfo(path).IsReadOnly = true;

        // Results come one per input path in input order: the read-only file is removed, and the
        // missing one fails with the fixed message checked below.
        var results = FileDeleteHelper.ForceDelete([path, dir.File("gone.jpg")]);

        Assert.False(File.Exists(path));
        Assert.Equal([true, false], results.Select(r => r.Success));
        Assert.Equal("强制删除失败", results[1].ErrorMessage);
    }

    [Fact]
    public void DeletePlan_ListsExistingFilesThenDeletesThem()
    {
        using var dir = new TempFolder();
        File.WriteAllBytes(dir.File("a.jpg"), new byte[1024]);
        File.WriteAllBytes(dir.File("b.jpg"), new byte[512]);
        new FileInfo(dir.File("b.jpg")).IsReadOnly = true;

        var plan = FileDeleteHelper.CreateDeletePlan([dir.File("a.jpg"), dir.File("gone.jpg"), dir.File("b.jpg")]);

        Assert.Equal(2, plan.FileCount);
        Assert.Equal([false, true], plan.Files.Select(f => f.IsReadOnly));
        // 1024 + 512 bytes make 1536, shown as 1.5 KB; the missing path is left out of the count
        // and is not recorded as an error.
        Assert.Equal("准备删除 2 个文件，总大小：1.5 KB", plan.GetSummary());
        Assert.Empty(plan.Errors);

        var results = FileDeleteHelper.ExecuteDeletePlan(plan);

        Assert.All(results, r => Assert.True(r.Success));
        Assert.Empty(Directory.GetFiles(dir.Path));
    }
}
