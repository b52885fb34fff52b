using SidebarExplorer.App.Models;

namespace SidebarExplorer.App.Services;

public static class FileOperationService
{
    /// <summary>Copies each dropped file or folder into destinationFolder, asking confirmOverwrite(name) where
    /// that name exists there already and skipping an item that is already there. Returns false when every item
    /// was skipped; error lists the items that failed, one line each, or is null.</summary>
    public static bool TryImportDroppedPaths(IEnumerable<string> paths, string destinationFolder, Func<string, bool> confirmOverwrite, out string? error)
    {
        var imported = false;
        var failures = new List<string>();
        foreach (var source in paths)
        {
            var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
            var target = Path.Combine(destinationFolder, name);
            var exists = File.Exists(target) || Directory.Exists(target);
            if (FileSystemItem.SamePath(source, target) || exists && !confirmOverwrite(name))
            {
                continue;
            }

            imported = true;
            try
            {
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, recursive: true);
                }
                Copy(source, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{name}: {ex.Message}");
            }
        }

        error = failures.Count > 0 ? string.Join(Environment.NewLine, failures) : null;
        return imported;
    }

    /// <summary>Renames the file at path to newName in the same folder.</summary>
    public static bool TryRename(string path, string newName, out string? error)
    {
        error = null;
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = string.Format(Strings.InvalidNameBody, newName);
            return false;
        }

        try
        {
            File.Move(path, Path.Combine(Path.GetDirectoryName(path)!, newName));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static void Copy(string source, string target)
    {
        if (!Directory.Exists(source))
        {
            File.Copy(source, target, overwrite: true);
            return;
        }

        Directory.CreateDirectory(target);
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            Copy(entry, Path.Combine(target, Path.GetFileName(entry)));
        }
    }
}
