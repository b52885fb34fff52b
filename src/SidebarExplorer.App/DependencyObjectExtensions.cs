using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace SidebarExplorer.App;

public static class DependencyObjectExtensions
{
    /// <summary>The element itself or its nearest ancestor of type T: up the visual tree, or the logical tree
    /// for content elements such as Run, which have no visual parent.</summary>
    public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
        for (DependencyObject? current = element; current != null; current = current is Visual or Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }
        return null;
    }
}
