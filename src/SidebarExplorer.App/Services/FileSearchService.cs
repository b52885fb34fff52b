namespace SidebarExplorer.App.Services;

public static class FileSearchService
{
    /// <summary>Full paths of the entries under folder, at any depth, whose name contains text ignoring case;
    /// folders that can't be read are skipped.</summary>
    public static List<string> Search(string folder, string text, int limit) =>
        Directory.EnumerateFileSystemEntries(folder, "*", new EnumerationOptions { RecurseSubdirectories = true })
            .Where(path => Path.GetFileName(path).Contains(text, StringComparison.OrdinalIgnoreCase))
            .Take(limit)
            .ToList();
}
