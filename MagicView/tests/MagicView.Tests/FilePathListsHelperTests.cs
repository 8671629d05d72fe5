/*
 * Tests FilePathListsHelper against files written with chosen sizes and modification times. It
 * covers extension filtering, natural name order, sorting by size or date, recursive grouping by
 * folder and dropping paths that are gone. It also checks the exceptions for a missing or blank
 * folder.
 */
using MagicView.Helpers;

namespace MagicView.Tests;

public class FilePathListsHelperTests
{
    private static string[] Names(IEnumerable<string> paths) => [.. paths.Select(Path.GetFileName)!];

    private static void Write(string path, int size, int daysOld = 0)
    {
        File.WriteAllBytes(path, new byte[size]);
        // Backdating by whole days keeps the modification times far enough apart that the date
        // sort does not depend on file-system timing.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
    }

    [Fact]
    public void GetFiles_ListsTheChosenExtensionsInNaturalOrder()
    {
        using var dir = new TempFolder();
        // img3.jpgx and notes.txt must be left out, because the filter matches the whole
        // extension; the ".PNG" filter below shows that case and a leading dot do not matter.
        foreach (var name in new[] { "img10.jpg", "img2.JPG", "IMG1.png", "notes.txt", "img3.jpgx" })
            Write(dir.File(name), 1);

        var files = FilePathListsHelper.GetFiles(dir.Path, ["jpg", ".PNG"]);

        // Natural order compares digit runs as numbers, so img2 precedes img10, and it ignores
        // case, so IMG1 comes first.
        Assert.Equal(["IMG1.png", "img2.JPG", "img10.jpg"], Names(files));
    }

    [Fact]
    public void GetFiles_SortsBySizeOrDateWithTiesByName()
    {
        using var dir = new TempFolder();
        Write(dir.File("b.jpg"), 30, daysOld: 1);
        Write(dir.File("c.jpg"), 10, daysOld: 3);
        Write(dir.File("a.jpg"), 30, daysOld: 2);

        // a and b are both 30 bytes, so the name breaks the tie; in descending order the sizes
        // flip but a still precedes b. By date, c, the oldest at 3 days, comes first.
        Assert.Equal(["c.jpg", "a.jpg", "b.jpg"], Names(FilePathListsHelper.GetFiles(dir.Path, sort_by: FileSortBy.Size)));
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], Names(FilePathListsHelper.GetFiles(dir.Path, sort_by: FileSortBy.Size, sort_order: SortOrder.Descending)));
        Assert.Equal(["c.jpg", "a.jpg", "b.jpg"], Names(FilePathListsHelper.GetFiles(dir.Path, sort_by: FileSortBy.DateModified)));
    }

    [Fact]
    public void GetFilesGroupedByFolder_GroupsRecursivelyInNaturalFolderOrder()
    {
        using var dir = new TempFolder();
        foreach (var sub in new[] { "sub10", "sub2" })
            Directory.CreateDirectory(dir.File(sub));
        Write(dir.File("sub10/x.jpg"), 1);
        Write(dir.File("sub2/b10.jpg"), 1);
        Write(dir.File("sub2/b9.jpg"), 1);
        Write(dir.File("top.jpg"), 1);

        var groups = FilePathListsHelper.GetFilesGroupedByFolder(dir.Path, ["jpg"]);

        // The top folder comes first, then subfolders in natural order, so sub2 precedes sub10.
        Assert.Equal([dir.Path, dir.File("sub2"), dir.File("sub10")], groups.Keys);
        Assert.Equal(["b9.jpg", "b10.jpg"], Names(groups[dir.File("sub2")]));
    }

    [Fact]
    public void SortFilePaths_DropsPathsThatAreGone()
    {
        using var dir = new TempFolder();
        Write(dir.File("a2.jpg"), 1);
        Write(dir.File("a1.jpg"), 1);

        var sorted = FilePathListsHelper.SortFilePaths([dir.File("a2.jpg"), dir.File("gone.jpg"), dir.File("a1.jpg")]);

        Assert.Equal(["a1.jpg", "a2.jpg"], Names(sorted));
    }

    [Fact]
    public void GetFiles_RejectsAMissingFolder()
    {
        using var dir = new TempFolder();
        Assert.Throws<DirectoryNotFoundException>(() => FilePathListsHelper.GetFiles(dir.File("missing")));
        Assert.Throws<ArgumentException>(() => FilePathListsHelper.GetFiles(" "));
    }
}
