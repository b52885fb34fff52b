namespace SidebarExplorer.App;

/// <summary>Texts that the window shows.</summary>
public static class Strings
{
    public const string ImportFailedTitle = "Some items could not be copied";
    public const string OverwriteConfirmTitle = "Replace item";
    public const string OverwriteConfirmBody = "\"{0}\" already exists in this folder. Replace it?";
    public const string RenameFailedTitle = "Rename failed";
    public const string InvalidNameBody = "\"{0}\" has characters that a name can't have.";
    public const string SortByName = "Name";
    public const string SortByDateModified = "Date modified";
}
