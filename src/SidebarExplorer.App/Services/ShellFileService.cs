using System.Diagnostics;

namespace SidebarExplorer.App.Services;

public static class ShellFileService
{
    /// <summary>Opens Windows Explorer on the item's folder with the item selected.</summary>
    public static void RevealInExplorer(string path) =>
        Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();
}
