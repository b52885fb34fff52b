using System.Text.Json.Serialization;

namespace SidebarExplorer.App.Models;

/// <summary>What settings.json holds.</summary>
public sealed class AppSettings
{
    public List<Favorite> Favorites { get; set; } = [];

    /// <summary>Full paths of the bookmarked items.</summary>
    public List<string> Bookmarks { get; set; } = [];

    /// <summary>Folder full path to its sort order; a folder sorted by name has no entry.</summary>
    public Dictionary<string, FolderSortOrder> FolderSortOrders { get; set; } = [];
}

public sealed record Favorite(string Name, string Path);

[JsonConverter(typeof(JsonStringEnumConverter<FolderSortOrder>))]
public enum FolderSortOrder
{
    Name,
    DateModified,
}
