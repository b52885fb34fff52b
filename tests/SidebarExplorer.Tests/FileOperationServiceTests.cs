using SidebarExplorer.App.Services;

namespace SidebarExplorer.Tests;

public sealed class FileOperationServiceTests : TempFolderTest
{
    [Fact]
    public void ImportCopiesFilesAndFoldersWithContentsAndReportsWhatFails()
    {
        Write("src/a.txt", "a");
        Write("src/dir/sub/b.txt", "b");
        Directory.CreateDirectory(Combine("dest"));

        Assert.True(FileOperationService.TryImportDroppedPaths(
            [Combine("src/a.txt"), Combine("src/dir"), Combine("src/missing.txt")], Combine("dest"), _ => true, out var error));

        Assert.Equal("a", File.ReadAllText(Combine("dest/a.txt")));
        Assert.Equal("b", File.ReadAllText(Combine("dest/dir/sub/b.txt")));
        Assert.StartsWith("missing.txt: ", error);
    }

    [Fact]
    public void ImportAsksForExistingNamesThenNoSkipsAndYesReplaces()
    {
        Write("src/a.txt", "new");
        Write("src/dir/new.txt");
        Write("dest/a.txt", "old");
        Write("dest/dir/old.txt");
        string[] dropped = [Combine("src/a.txt"), Combine("src/dir")];
        var asked = new List<string>();

        Assert.False(FileOperationService.TryImportDroppedPaths(dropped, Combine("dest"), name => { asked.Add(name); return false; }, out var error));
        Assert.Equal(["a.txt", "dir"], asked);
        Assert.Equal("old", File.ReadAllText(Combine("dest/a.txt")));

        Assert.True(FileOperationService.TryImportDroppedPaths(dropped, Combine("dest"), _ => true, out error));
        Assert.Null(error);
        Assert.Equal("new", File.ReadAllText(Combine("dest/a.txt")));
        Assert.Equal(["new.txt"], Directory.GetFiles(Combine("dest/dir")).Select(Path.GetFileName));

        Assert.False(FileOperationService.TryImportDroppedPaths([Combine("dest/dir")], Combine("dest"), _ => true, out error));
        Assert.True(File.Exists(Combine("dest/dir/new.txt")));
    }

    [Fact]
    public void RenameMovesTheFileAndRefusesTakenOrInvalidNames()
    {
        var file = Write("a.txt", "a");
        Write("b.txt", "b");

        Assert.True(FileOperationService.TryRename(file, "c.txt", out _));
        Assert.Equal("a", File.ReadAllText(Combine("c.txt")));

        Assert.False(FileOperationService.TryRename(Combine("c.txt"), "b.txt", out var error));
        Assert.NotNull(error);
        Assert.False(FileOperationService.TryRename(Combine("c.txt"), "sub/d.txt", out error));
        Assert.NotNull(error);
        Assert.Equal("a", File.ReadAllText(Combine("c.txt")));
        Assert.Equal("b", File.ReadAllText(Combine("b.txt")));
    }
}
