using SidebarExplorer.App.Models;

namespace SidebarExplorer.Tests;

public sealed class FileSystemItemTests : TempFolderTest
{
    [Fact]
    public void FolderListsFoldersFirstByNameIgnoringCaseAndPagesPastOneHundred()
    {
        Directory.CreateDirectory(Combine("Zeta"));
        Directory.CreateDirectory(Combine("alpha"));
        for (var i = 0; i < 120; i++)
        {
            Write($"f{i:000}.txt");
        }
        var folder = new FileSystemItem(Root, true, new AppSettings());
        Assert.True(Assert.Single(folder.Children).IsPlaceholder);

        folder.IsExpanded = true;

        Assert.Equal(["alpha", "Zeta", "f000.txt"], folder.Children.Take(3).Select(c => c.Name));
        Assert.Equal(101, folder.Children.Count);
        Assert.True(folder.Children[^1].IsShowMore);
        Assert.Equal("Show 22 more…", folder.Children[^1].Name);

        folder.ShowAllChildren();

        Assert.Equal(122, folder.Children.Count);
        Assert.DoesNotContain(folder.Children, c => c.IsShowMore);
    }

    [Fact]
    public void FolderThatCannotBeReadEndsUpEmpty()
    {
        var folder = new FileSystemItem(Combine("gone"), true, new AppSettings()) { IsExpanded = true };

        Assert.Empty(folder.Children);
    }

    [Fact]
    public void ReloadListsNewEntriesAndKeepsExpandedSubfolders()
    {
        Write("sub/inner/x.txt");
        var folder = new FileSystemItem(Root, true, new AppSettings()) { IsExpanded = true };
        folder.Children[0].IsExpanded = true;
        folder.Children[0].Children[0].IsExpanded = true;
        Write("new.txt");

        folder.Reload();

        Assert.Equal(["sub", "new.txt"], folder.Children.Select(c => c.Name));
        Assert.True(folder.Children[0].IsExpanded);
        Assert.Equal("x.txt", Assert.Single(folder.Children[0].Children[0].Children).Name);
    }

    [Fact]
    public void BookmarkIsKeptInTheSettingsByPath()
    {
        var path = Write("a.txt");
        var settings = new AppSettings();

        new FileSystemItem(path, false, settings).IsBookmarked = true;
        var again = new FileSystemItem(path, false, settings);

        Assert.True(again.IsBookmarked);
        again.IsBookmarked = false;
        Assert.Empty(settings.Bookmarks);
    }

    [Fact]
    public void DateModifiedListsNewestFileFirstAndIsKeptUnderTheFolderPath()
    {
        File.SetLastWriteTimeUtc(Write("a.txt"), DateTime.UtcNow.AddDays(-1));
        Write("b.txt");
        Directory.SetLastWriteTimeUtc(Directory.CreateDirectory(Combine("old")).FullName, DateTime.UtcNow.AddDays(-2));
        var settings = new AppSettings();

        var folder = new FileSystemItem(Root, true, settings) { SortOrder = FolderSortOrder.DateModified, IsExpanded = true };

        Assert.Equal(["old", "b.txt", "a.txt"], folder.Children.Select(c => c.Name));
        Assert.Equal(FolderSortOrder.DateModified, settings.FolderSortOrders[Root]);
        folder.SortOrder = FolderSortOrder.Name;
        Assert.Empty(settings.FolderSortOrders);
    }

    [Fact]
    public void ExpandToReachesAFileTwoFoldersDownPastTheShowMoreRow()
    {
        for (var i = 0; i < 100; i++)
        {
            Directory.CreateDirectory(Combine($"a{i:000}"));
        }
        var target = Write("b/c/x.txt");
        var root = new FileSystemItem(Root, true, new AppSettings());
        var expanded = new List<FileSystemItem>();

        Assert.Null(root.ExpandTo(Path.Combine(Root + "b", "c"), expanded));
        Assert.Empty(expanded);

        Assert.Equal(target, root.ExpandTo(target, expanded)?.FullPath);
        Assert.Equal([Root, Combine("b"), Combine("b/c")], expanded.Select(f => f.FullPath));
        Assert.Null(root.ExpandTo(Combine("b/c/missing.txt"), expanded));
    }
}
