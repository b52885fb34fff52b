using SidebarExplorer.App.Services;

namespace SidebarExplorer.Tests;

public sealed class FileSearchServiceTests : TempFolderTest
{
    [Fact]
    public void SearchFindsNamesInSubfoldersIgnoringCaseUpToTheLimit()
    {
        var deep = Write("sub/deeper/ReportFinal.txt");
        Write("other.txt");

        Assert.Equal([deep], FileSearchService.Search(Root, "report", 10));

        for (var i = 0; i < 5; i++)
        {
            Write($"report{i}.txt");
        }
        Assert.Equal(3, FileSearchService.Search(Root, "REPORT", 3).Count);
    }
}
