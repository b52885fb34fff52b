namespace SidebarExplorer.Tests;

/// <summary>Gives each test a folder of its own, deleted afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected string Root { get; } = Directory.CreateTempSubdirectory().FullName;

    protected string Combine(string relativePath) =>
        Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar));

    protected string Write(string relativePath, string text = "")
    {
        var path = Combine(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
