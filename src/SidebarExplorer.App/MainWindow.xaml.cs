/*
 * Runs a WPF sidebar file explorer window. It shows a tree of the ready drives built from
 * FileSystemItem nodes, next to favorites, bookmarks and search-result lists that are bound to
 * settings saved as JSON. Mouse handlers on the tree rows handle Ctrl and Shift multi-selection,
 * click-to-expand, a delayed inline rename and file drags. These handlers share state in fields
 * that mouse-down sets and that mouse-move or mouse-up clear. Drops copy files into a folder
 * through FileOperationService and then reload that folder. NavigateTo expands folders on request
 * and records them, and ReHideFoldersLeftBehind collapses them again once the selection leaves
 * them.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SidebarExplorer.App.Models;
using SidebarExplorer.App.Native;
using SidebarExplorer.App.Services;
using WinForms = System.Windows.Forms;
using FileDropClipboard = System.Windows.Clipboard;

namespace SidebarExplorer.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Also used as the name of the application-data subfolder that holds settings.json and the
    /// debug log.
    /// </summary>
    private const string RunValueName = "SidebarExplorer";
    /// <summary>
    /// A mouse-down that comes within this many milliseconds of the window being activated does not
    /// schedule a rename. This way the click that brings the window forward cannot start editing a
    /// name.
    /// </summary>
    private const long ActivationClickGraceMs = 500;
    /// <summary>
    /// Largest number of results requested from FileSearchService.Search.
    /// </summary>
    private const int SearchResultLimit = 200;
    /// <summary>
    /// Pixel width that context-menu thumbnails are decoded at and drawn with.
    /// </summary>
    private const int ThumbnailWidth = 160;

    /// <summary>
    /// The settings file lives in the roaming application-data folder, under the RunValueName
    /// subfolder.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValueName, "settings.json");

    /// <summary>
    /// Field initializers run before the constructor body, so the settings exist before the drive
    /// roots are built from them. A missing or unreadable file yields default settings.
    /// </summary>
    private readonly AppSettings _settings = LoadSettings();
    private readonly List<FileSystemItem> _roots;
    /// <summary>
    /// Rows marked by Ctrl or Shift clicks. Each entry has IsMultiSelected set, and only the Add,
    /// Remove and Clear helpers below change the list, which keeps the flag and the list in step.
    /// </summary>
    private readonly List<FileSystemItem> _multiSelection = [];
    /// <summary>
    /// Folders that NavigateTo expanded. ReHideFoldersLeftBehind collapses them once the selection
    /// moves outside them.
    /// </summary>
    private readonly List<FileSystemItem> _foldersExpandedByNavigation = [];
    /// <summary>
    /// Start point of a Shift-click range. Plain clicks, Ctrl clicks and context-menu opens set it.
    /// </summary>
    private FileSystemItem? _multiSelectAnchor;
    /// <summary>
    /// Set when a plain click lands on one row of a multi-row selection. Releasing on that same row
    /// collapses the selection to that row; starting a drag clears this field instead.
    /// </summary>
    private FileSystemItem? _deferredMultiClearItem;
    /// <summary>
    /// Press position, in ExplorerTree coordinates, of a possible drag. Together with
    /// _itemDragCandidate it is null whenever no drag is pending.
    /// </summary>
    private System.Windows.Point? _itemDragStart;
    private FileSystemItem? _itemDragCandidate;
    /// <summary>
    /// Last selection seen by ExplorerTree_SelectedItemChanged. It is needed to clear the
    /// IsAncestorOfSelection flag on the folder that held the previous selection.
    /// </summary>
    private FileSystemItem? _selectedItem;
    private long _lastTreeUserInputTicks;
    private long _lastActivatedTicks;
    /// <summary>
    /// True while a favorite is being navigated to. It stops SelectedItemChanged from reselecting
    /// the favorites list in the middle of that navigation.
    /// </summary>
    private bool _isNavigatingFromFavorite;
    /// <summary>
    /// Timer for a rename that has been scheduled but has not started yet; null when no rename is
    /// pending.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pendingRenameTimer;

    public MainWindow()
    {
        InitializeComponent();
        // Only drives that report IsReady become roots, so for example an empty removable drive is
        // left out. The list is built once and is not updated later.
        _roots = DriveInfo.GetDrives()
            .Where(d => d.IsReady)
            .Select(d => new FileSystemItem(d.RootDirectory.FullName, true, _settings))
            .ToList();
        ExplorerTree.ItemsSource = _roots;
        FavoritesList.ItemsSource = _settings.Favorites;
        BookmarksList.ItemsSource = _settings.Bookmarks;
    }

    /// <summary>
    /// Replaces the multi-selection with every visible row between anchor and target, inclusive.
    /// For example, anchor at index 5 and target at index 2 selects indices 2, 3, 4 and 5. If the
    /// target is not visible nothing changes. If the anchor is not visible, the tree's selected row
    /// is used instead, and failing that the target alone.
    /// </summary>
    private void SelectRange(FileSystemItem anchor, FileSystemItem target)
    {
        var orderedVisible = BuildVisibleItemsInDisplayOrder();
        var targetIndex = orderedVisible.IndexOf(target);
        if (targetIndex < 0)
        {
            return;
        }

        var anchorIndex = orderedVisible.IndexOf(anchor);
        if (anchorIndex < 0)
        {
            if (ExplorerTree.SelectedItem is FileSystemItem selected)
            {
                anchorIndex = orderedVisible.IndexOf(selected);
            }
        }

        if (anchorIndex < 0)
        {
            anchorIndex = targetIndex;
        }

        // Clearing first makes a Shift-click replace the earlier range instead of adding to it.
        ClearMultiSelection();
        var lo = Math.Min(anchorIndex, targetIndex);
        var hi = Math.Max(anchorIndex, targetIndex);
        for (var i = lo; i <= hi; i++)
        {
            AddToMultiSelection(orderedVisible[i]);
        }
    }

    /// <summary>Items the next action should use: the multi-selection entries that still exist on disk,
    /// otherwise the single tree selection.</summary>
    private List<FileSystemItem> GetEffectiveSelection()
    {
        if (_multiSelection.Count > 0)
        {
            // Leaves out entries whose path has since been deleted or moved. _multiSelection
            // itself stays as it is.
            return _multiSelection.Where(i => File.Exists(i.FullPath) || Directory.Exists(i.FullPath)).ToList();
        }
        // Placeholder and show-more rows stand for no real path, so they give an empty selection.
        if (ExplorerTree.SelectedItem is not FileSystemItem single || single.IsPlaceholder || single.IsShowMore)
        {
            return [];
        }
        return [single];
    }

    /// <summary>
    /// On release, ends any pending drag and finishes the collapse that a plain click on a
    /// multi-selected row put off.
    /// </summary>
    private void TreeViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every release, so a later mouse move with the button up cannot start a drag.
        _itemDragStart = null;
        _itemDragCandidate = null;
        // Preview events also pass through the TreeViewItems of parent folders. This check limits
        // the handling to the row that was actually clicked.
        if (sender is not TreeViewItem treeViewItem
            || e.OriginalSource is not DependencyObject source
            || source.FindAncestor<TreeViewItem>() != treeViewItem)
        {
            return;
        }

        var clearedItem = _deferredMultiClearItem;
        if (clearedItem == null)
        {
            return;
        }

        // The deferred item is used up even if the release lands on a different row.
        _deferredMultiClearItem = null;
        if (treeViewItem.DataContext != clearedItem)
        {
            return;
        }

        // The plain click now counts: only the clicked row stays selected, and it becomes the new
        // anchor.
        ClearMultiSelection();
        _multiSelectAnchor = clearedItem;
        treeViewItem.IsSelected = true;
        treeViewItem.Focus();
    }

    /// <summary>Horizontal offset of the row's icon (or its name text when no icon is shown) within the row.</summary>
    private static double? RowContentLeftEdge(TreeViewItem row)
    {
        var icon = FindRowPart(row, "RowIcon");
        // The icon counts only when it is visible and has a width. Otherwise the name text marks
        // where the content starts.
        var content = icon != null && icon.IsVisible && icon.ActualWidth > 0 ? icon : FindRowPart(row, "NameText");
        if (content == null || !content.IsVisible)
        {
            return null;
        }

        try
        {
            // TransformToAncestor throws InvalidOperationException when the part is not a visual
            // descendant of the row, for example while the row is not laid out. Null is returned
            // in that case.
            return content.TransformToAncestor(row).Transform(new System.Windows.Point(0, 0)).X;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Finds a named element in the row's own visual tree, without descending into child rows.</summary>
    private static FrameworkElement? FindRowPart(DependencyObject root, string name)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // Nested rows are skipped so that a named part of a child row is never found. The
            // first match in depth-first order wins.
            if (child is TreeViewItem)
            {
                continue;
            }

            if (child is FrameworkElement element && element.Name == name)
            {
                return element;
            }

            var found = FindRowPart(child, name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The checks run in order of priority: show-more row, bookmark marker, sort icon, Ctrl click,
    /// Shift click, and a plain click on a multi-selected row. Each of these handles the event and
    /// returns. Only a plain click goes on to expand a folder, schedule a rename and record a
    /// possible drag.
    /// </summary>
    private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem treeViewItem)
        {
            return;
        }

        _lastTreeUserInputTicks = Environment.TickCount64;

        if (e.OriginalSource is not DependencyObject source
            || source.FindAncestor<TreeViewItem>() != treeViewItem)
        {
            return;
        }

        // Any click on the row cancels a rename that is still waiting. A second click within the
        // double-click time therefore never turns into a rename.
        CancelPendingRename();

        // A show-more row makes its parent list all of its children. The event is handled, so that
        // row is never selected.
        if (treeViewItem.DataContext is FileSystemItem { IsShowMore: true } showMore)
        {
            showMore.Parent?.ShowAllChildren();
            e.Handled = true;
            return;
        }

        // Click on the bookmark marker icon toggles bookmark membership in place.
        if (e.OriginalSource is DependencyObject bookmarkSource
            && bookmarkSource.FindAncestor<Border>() is { Name: "BookmarkMarkerBorder" }
            && treeViewItem.DataContext is FileSystemItem bookmarkTarget
            && !bookmarkTarget.IsPlaceholder
            && !bookmarkTarget.IsShowMore)
        {
            ToggleBookmark(bookmarkTarget);
            _itemDragStart = null;
            _itemDragCandidate = null;
            e.Handled = true;
            return;
        }

        // A click on a folder's sort icon opens the sort menu below the icon, and the folder's
        // selection stays as it is.
        if (e.OriginalSource is DependencyObject sortIconSource
            && sortIconSource.FindAncestor<Border>() is { Name: "SortOverrideIconBorder" } sortBorder
            && treeViewItem.DataContext is FileSystemItem folder
            && !folder.IsPlaceholder
            && folder.IsDirectory)
        {
            OpenFolderSortMenu(folder, sortBorder);

            _itemDragStart = null;
            _itemDragCandidate = null;
            e.Handled = true;
            return;
        }

        // A click on this row's own expander toggle keeps its stock behavior: no multi-select,
        // no expand-on-click and no rename.
        var isExpanderClick = e.OriginalSource is DependencyObject expanderSource
            && expanderSource.FindAncestor<ToggleButton>() is { } toggleButton
            && toggleButton.FindAncestor<TreeViewItem>() == treeViewItem;

        var clickedItem = treeViewItem.DataContext as FileSystemItem;
        if (!isExpanderClick && clickedItem != null && !clickedItem.IsPlaceholder && !clickedItem.IsShowMore && !clickedItem.IsEditing)
        {
            var mods = Keyboard.Modifiers;
            if (mods.HasFlag(ModifierKeys.Control) && !mods.HasFlag(ModifierKeys.Shift))
            {
                // When a Ctrl click starts a multi-selection, the row that was already selected
                // joins it first. Without this, the first Ctrl click would drop that row.
                if (_multiSelection.Count == 0
                    && ExplorerTree.SelectedItem is FileSystemItem currentSelection
                    && !currentSelection.IsPlaceholder
                    && !currentSelection.IsShowMore
                    && !ReferenceEquals(currentSelection, clickedItem))
                {
                    AddToMultiSelection(currentSelection);
                }

                // Removing a row also unselects it in the tree, so that GetEffectiveSelection and
                // the highlight no longer include it.
                if (clickedItem.IsMultiSelected)
                {
                    RemoveFromMultiSelection(clickedItem);
                    if (treeViewItem.IsSelected)
                    {
                        treeViewItem.IsSelected = false;
                    }
                }
                else
                {
                    AddToMultiSelection(clickedItem);
                    treeViewItem.Focus();
                }
                _multiSelectAnchor = clickedItem;

                _itemDragStart = null;
                _itemDragCandidate = null;
                e.Handled = true;
                return;
            }

            if (mods.HasFlag(ModifierKeys.Shift))
            {
                // The anchor falls back in turn to the tree selection and then to the clicked row.
                // With no earlier anchor, a Shift click therefore selects that row alone.
                var anchor = _multiSelectAnchor ?? ExplorerTree.SelectedItem as FileSystemItem ?? clickedItem;
                SelectRange(anchor, clickedItem);
                treeViewItem.Focus();
                _itemDragStart = null;
                _itemDragCandidate = null;
                e.Handled = true;
                return;
            }

            if (clickedItem.IsMultiSelected && _multiSelection.Count > 1)
            {
                // Bare click on an already-multi-selected row: keep the selection so the user can
                // drag the whole set, but defer the collapse until either release (plain click) or
                // drag start. Stash the item so both paths know what was the original intent.
                _deferredMultiClearItem = clickedItem;
                _itemDragStart = e.GetPosition(ExplorerTree);
                _itemDragCandidate = clickedItem;
                e.Handled = true;
                return;
            }

            // A plain click on any other row ends the multi-selection and makes that row the
            // anchor.
            ClearMultiSelection();
            _multiSelectAnchor = clickedItem;
        }

        // A single click on a folder row's content (icon or name, not the area left of it)
        // selects the folder and toggles its expansion.
        var contentLeftEdge = RowContentLeftEdge(treeViewItem);
        // A press to the left of the icon or name falls in the indentation or expander area, which
        // has its own behavior. When no content edge can be found, this is false.
        var clickedOnExpander = contentLeftEdge is { } contentLeft && e.GetPosition(treeViewItem).X < contentLeft;
        // ClickCount 1 is required, so the second press of a double-click does not toggle the
        // folder back.
        if (!isExpanderClick
            && !clickedOnExpander
            && e.ClickCount == 1
            && clickedItem != null
            && !clickedItem.IsPlaceholder
            && clickedItem.IsDirectory
            && !clickedItem.IsEditing)
        {
            // Selecting here, before the tree's own handling, lets the toggle and the selection
            // happen on the same press.
            treeViewItem.IsSelected = true;
            clickedItem.IsExpanded = !clickedItem.IsExpanded;
        }

        // Click on an already-selected file schedules an inline rename after a short delay.
        // Clicks right after the window was activated skip this step.
        if (!isExpanderClick
            && e.ClickCount == 1
            && treeViewItem.IsSelected
            && Environment.TickCount64 - _lastActivatedTicks > ActivationClickGraceMs
            && clickedItem != null
            && !clickedItem.IsPlaceholder
            && !clickedItem.IsShowMore
            && !clickedItem.IsDirectory
            && !clickedItem.IsEditing)
        {
            SchedulePendingRename(clickedItem);
        }

        // Only file rows can start a drag, so a press on a folder starts none.
        _itemDragStart = clickedItem is { IsPlaceholder: false, IsDirectory: false, IsEditing: false }
            ? e.GetPosition(ExplorerTree)
            : null;
        _itemDragCandidate = _itemDragStart != null ? treeViewItem.DataContext as FileSystemItem : null;
    }

    /// <summary>Starts a file drag once the pointer has moved past the system drag threshold with the
    /// left button held; a multi-selected row drags the whole selection.</summary>
    private void TreeViewItem_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_itemDragCandidate is not { } item
            || _itemDragStart is not { } start)
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _itemDragStart = null;
            _itemDragCandidate = null;
            return;
        }

        var position = e.GetPosition(ExplorerTree);
        if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _itemDragStart = null;
        _itemDragCandidate = null;
        _deferredMultiClearItem = null;
        CancelPendingRename();

        // Dragging a row that belongs to a multi-row selection drags every selected path that
        // still exists. Any other row drags just itself.
        var paths = item.IsMultiSelected && _multiSelection.Count > 1
            ? _multiSelection
                .Where(i => File.Exists(i.FullPath) || Directory.Exists(i.FullPath))
                .Select(i => i.FullPath)
                .ToArray()
            : [item.FullPath];
        if (paths.Length == 0)
        {
            return;
        }

        var data = new DataObject(DataFormats.FileDrop, paths);
        try
        {
            // DoDragDrop blocks until the drop finishes or is cancelled. It offers only a copy.
            System.Windows.DragDrop.DoDragDrop(ExplorerTree, data, DragDropEffects.Copy);
        }
        finally
        {
            // Mouse capture can still be held after the drag loop ends. Releasing it gives input
            // back to the rest of the window.
            if (Mouse.Captured != null)
            {
                Mouse.Capture(null);
            }
        }
    }

    /// <summary>Folder row the drop would land in: the row itself, or its parent folder for a file row.</summary>
    private static FileSystemItem? ResolveDropTargetFolder(FileSystemItem row) =>
        (row.IsPlaceholder || row.IsShowMore) ? null : row.IsDirectory ? row : row.Parent;

    private void TreeViewItem_DragOver(object sender, DragEventArgs e)
    {
        // Handled in every case, so that handlers further up the tree cannot change the effect
        // chosen here.
        e.Handled = true;
        if (sender is not TreeViewItem treeViewItem
            || treeViewItem.DataContext is not FileSystemItem item
            || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || ResolveDropTargetFolder(item) is null)
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        e.Effects = DragDropEffects.Copy;
        // The target is the folder row itself, or the parent folder when dropping on a file row.
        var target = item.IsDirectory ? treeViewItem : ItemsControl.ItemsControlFromItemContainer(treeViewItem) as TreeViewItem;
        if (target != null)
        {
            target.IsSelected = true;
        }
    }

    private void TreeViewItem_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (sender is not TreeViewItem treeViewItem
            || treeViewItem.DataContext is not FileSystemItem item
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths
            || ResolveDropTargetFolder(item) is not { } destinationFolder)
        {
            return;
        }

        // Re-dropping something already inside this folder is a no-op, not a chain of "copy (n)" stubs.
        var importPaths = paths.Where(p => !IsDropIntoOwnPlace(p, destinationFolder.FullPath)).ToArray();
        if (importPaths.Length == 0)
        {
            LogSelfDropSkipped(paths.Length, destinationFolder.FullPath);
            return;
        }
        // A false result leaves the folder as it was and shows no message. A true result with an
        // error message shows the message, and the folder is still reloaded because part of the
        // import may have gone through.
        if (!FileOperationService.TryImportDroppedPaths(importPaths, destinationFolder.FullPath, ConfirmOverwrite, out var error))
        {
            return;
        }

        if (error is not null)
        {
            System.Windows.MessageBox.Show(this, error, Strings.ImportFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        RefreshFolderPreservingState(destinationFolder);
    }

    /// <summary>
    /// Examples with destination C:\a: C:\a\b.txt matches because its parent is C:\a, C:\a matches
    /// because it is the same folder, and source C:\a matches destination C:\a\sub because that is
    /// a descendant. C:\ab does not match C:\a\x, since the appended backslash stops the prefix
    /// test.
    /// </summary>
    private static bool IsDropIntoOwnPlace(string sourcePath, string destinationFolder)
    {
        var source = sourcePath.TrimEnd('\\');
        var destination = destinationFolder.TrimEnd('\\');
        return string.Equals(Path.GetDirectoryName(source), destination, StringComparison.OrdinalIgnoreCase)
            || string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
            || destination.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Conditional("DEBUG") makes the compiler drop every call to this method, arguments included,
    /// in builds without DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void LogSelfDropSkipped(int itemCount, string destinationFolder)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValueName);
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "selfdrop.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  skipped self-drop of {itemCount} item(s) into {destinationFolder}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // logging is diagnostic only
        }
    }

    /// <summary>
    /// Passed to TryImportDroppedPaths as a callback. It asks once for each clashing name and
    /// returns true only on Yes.
    /// </summary>
    private bool ConfirmOverwrite(string name) =>
        System.Windows.MessageBox.Show(
            this,
            string.Format(Strings.OverwriteConfirmBody, name),
            Strings.OverwriteConfirmTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selects the row before WPF opens its context menu, so the menu acts on the row under the
        // pointer. The source check ignores presses that bubble up from nested rows.
        if (sender is TreeViewItem treeViewItem && treeViewItem.DataContext is FileSystemItem { IsPlaceholder: false, IsShowMore: false }
            && e.OriginalSource is DependencyObject source
            && source.FindAncestor<TreeViewItem>() == treeViewItem)
        {
            PrepareTreeRowContextMenu(treeViewItem);
        }
    }

    /// <summary>
    /// Selecting a row outside the multi-selection raises SelectedItemChanged, which clears the
    /// multi-selection. A right-click on a multi-selected row keeps the whole set.
    /// </summary>
    private void PrepareTreeRowContextMenu(TreeViewItem treeViewItem)
    {
        treeViewItem.IsSelected = true;
        treeViewItem.Focus();
        _multiSelectAnchor = (FileSystemItem)treeViewItem.DataContext;

        if (treeViewItem.ContextMenu is { } contextMenu)
        {
            // ApplyTemplate makes sure the template has been built, so FindName can find
            // RowBorder. If it cannot, the row itself becomes the placement target.
            treeViewItem.ApplyTemplate();
            contextMenu.PlacementTarget = treeViewItem.Template.FindName("RowBorder", treeViewItem) as UIElement ?? treeViewItem;
            contextMenu.Placement = PlacementMode.MousePoint;

            // The thumbnail update only happens when the menu begins with a MenuItem followed by a
            // Separator. Any other menu is left as it is.
            if (contextMenu.Items is { Count: >= 2 }
                && contextMenu.Items[0] is MenuItem thumbnailRow
                && contextMenu.Items[1] is Separator noImageSeparator)
            {
                // A thumbnail is tried only for a single file row. Folders and multi-selections
                // hide the preview row.
                var thumbnailPath = _multiSelection.Count <= 1
                    ? treeViewItem.DataContext is FileSystemItem { IsPlaceholder: false, IsShowMore: false, IsDirectory: false } f
                        ? f.FullPath
                        : null
                    : null;
                UpdateThumbnailRow(thumbnailRow, noImageSeparator, thumbnailPath);
            }
        }
    }

    // Marks the right-button release as handled so it does not reach the tree.
    private void ContextMenu_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    // Closes the placeholder menu and opens the row menu of the tree item under the pointer, if any.
    private void ExplorerItemContextMenu_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not ContextMenu placeholderMenu)
        {
            return;
        }

        // A right press while this menu is open closes it. If the press falls inside the tree, the
        // menu of the row under the pointer opens instead.
        placeholderMenu.IsOpen = false;

        // Mouse.GetPosition gives coordinates relative to the tree, so anything outside its bounds
        // means the press was not over the tree.
        var position = Mouse.GetPosition(ExplorerTree);
        if (position.X < 0 || position.Y < 0 || position.X >= ExplorerTree.ActualWidth || position.Y >= ExplorerTree.ActualHeight)
        {
            return;
        }

        if (ExplorerTree.InputHitTest(position) is not DependencyObject hit)
        {
            return;
        }

        var row = hit.FindAncestor<TreeViewItem>();
        if (row == null || row.DataContext is not FileSystemItem { IsPlaceholder: false, IsShowMore: false })
        {
            return;
        }

        // Open the row menu once the current input has been processed.
        Dispatcher.BeginInvoke(() =>
        {
            PrepareTreeRowContextMenu(row);
            if (row.ContextMenu is { } rowMenu)
            {
                rowMenu.IsOpen = true;
            }
        });
    }

    // Same as above for the search results list: closes the placeholder menu and opens the
    // menu of the result row under the pointer.
    private void SearchResultContextMenu_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not ContextMenu placeholderMenu)
        {
            return;
        }

        placeholderMenu.IsOpen = false;

        var position = Mouse.GetPosition(SearchResultsList);
        if (position.X < 0 || position.Y < 0 || position.X >= SearchResultsList.ActualWidth || position.Y >= SearchResultsList.ActualHeight)
        {
            return;
        }

        if (SearchResultsList.InputHitTest(position) is not DependencyObject hit)
        {
            return;
        }

        // ContainerFromElement maps the hit element to the ListBoxItem that holds it.
        if (ItemsControl.ContainerFromElement(SearchResultsList, hit) is not ListBoxItem row)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            PrepareSearchRowContextMenu(row);
            if (row.ContextMenu is { } rowMenu)
            {
                // The pointer's row is set as the placement target before opening, since this menu
                // is opened from code and not by the row itself.
                rowMenu.PlacementTarget = row;
                rowMenu.IsOpen = true;
            }
        });
    }

    private void ExplorerTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selecting a row outside the multi-selection ends it. Selection changes made by Ctrl
        // clicks involve rows that are already marked, so those keep it.
        if (_multiSelection.Count > 0
            && e.NewValue is FileSystemItem explicitlySelected
            && !explicitlySelected.IsMultiSelected)
        {
            ClearMultiSelection();
        }

        ReHideFoldersLeftBehind(e.NewValue as FileSystemItem);

        // The IsAncestorOfSelection flag moves from the previous folder to the current one. A
        // folder counts as itself; a file counts as its parent. For example, selecting C:\a\b.txt
        // marks C:\a.
        var previousFolder = _selectedItem?.IsDirectory == true ? _selectedItem : _selectedItem?.Parent;
        if (previousFolder != null)
        {
            previousFolder.IsAncestorOfSelection = false;
        }
        _selectedItem = e.NewValue as FileSystemItem;
        var currentFolder = _selectedItem?.IsDirectory == true ? _selectedItem : _selectedItem?.Parent;
        if (currentFolder != null)
        {
            currentFolder.IsAncestorOfSelection = true;
        }

        if (!_isNavigatingFromFavorite)
        {
            // Matching ignores trailing backslashes and case. If no favorite matches, the
            // favorites list is left with nothing selected.
            FavoritesList.SelectedItem = _selectedItem == null
                ? null
                : _settings.Favorites.FirstOrDefault(f =>
                    string.Equals(f.Path.TrimEnd('\\'), _selectedItem.FullPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        }

        SyncBookmarkPanelToSelection();
    }

    private void RevealInExplorer_Click(object sender, RoutedEventArgs e)
    {
        if (ExplorerTree.SelectedItem is FileSystemItem item && !item.IsPlaceholder)
        {
            ShellFileService.RevealInExplorer(item.FullPath);
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Records when the window was activated, for the rename grace period.
        _lastActivatedTicks = Environment.TickCount64;
    }

    private static AppSettings LoadSettings()
    {
        try
        {
            // A file whose content is the JSON value null deserializes to null and gives defaults.
            // Errors of other kinds than the three caught here propagate to the window
            // constructor.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Creates the settings folder if needed. Write errors are not caught here and go to the
    /// caller.
    /// </summary>
    private void SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings));
    }

    private void AddToMultiSelection(FileSystemItem item)
    {
        item.IsMultiSelected = true;
        _multiSelection.Add(item);
    }

    private void RemoveFromMultiSelection(FileSystemItem item)
    {
        item.IsMultiSelected = false;
        _multiSelection.Remove(item);
    }

    private void ClearMultiSelection()
    {
        foreach (var item in _multiSelection)
        {
            item.IsMultiSelected = false;
        }
        _multiSelection.Clear();
    }

    /// <summary>The rows as shown, depth-first through expanded folders, without placeholder and show-more rows.</summary>
    private List<FileSystemItem> BuildVisibleItemsInDisplayOrder()
    {
        var visible = new List<FileSystemItem>();
        void Visit(IEnumerable<FileSystemItem> items)
        {
            foreach (var item in items.Where(i => !i.IsPlaceholder && !i.IsShowMore))
            {
                visible.Add(item);
                if (item.IsExpanded)
                {
                    Visit(item.Children);
                }
            }
        }

        Visit(_roots);
        return visible;
    }

    /// <summary>Lists the folder again from disk, keeping its expanded subfolders and the selected row
    /// (or selecting the row at selectPath).</summary>
    private void RefreshFolderPreservingState(FileSystemItem folder, string? selectPath = null)
    {
        // The path is captured before Reload so that the selection can be restored by path
        // afterwards. ExpandTo gets a throwaway list, so folders opened here are not collapsed
        // again later.
        var selectedPath = selectPath ?? _selectedItem?.FullPath;
        folder.Reload();
        if (selectedPath != null && folder.ExpandTo(selectedPath, []) is { } selected)
        {
            selected.IsSelected = true;
        }
    }

    /// <summary>Shows the image at filePath, scaled down, in the menu's first row; hides that row and its
    /// separator when there is no image to show.</summary>
    private static void UpdateThumbnailRow(MenuItem row, Separator separator, string? filePath)
    {
        // A file that cannot be decoded as an image throws one of the caught exceptions, and the
        // preview row is then hidden.
        BitmapImage? thumbnail = null;
        if (filePath != null)
        {
            try
            {
                using var stream = File.OpenRead(filePath);
                thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                // OnLoad decodes the whole image inside EndInit, so the stream can be closed when
                // the using block ends. DecodePixelWidth keeps memory use small for large images.
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.DecodePixelWidth = ThumbnailWidth;
                thumbnail.StreamSource = stream;
                thumbnail.EndInit();
            }
            catch (Exception ex) when (ex is NotSupportedException or FormatException or IOException or UnauthorizedAccessException)
            {
                thumbnail = null;
            }
        }

        row.Header = thumbnail == null ? null : new System.Windows.Controls.Image { Source = thumbnail, Width = ThumbnailWidth };
        // The chained assignment gives the row and its separator the same visibility.
        row.Visibility = separator.Visibility = thumbnail == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // SetFileDropList needs a StringCollection. With an empty selection the clipboard is left
        // as it was.
        var paths = new System.Collections.Specialized.StringCollection();
        paths.AddRange(GetEffectiveSelection().Select(i => i.FullPath).ToArray());
        if (paths.Count > 0)
        {
            FileDropClipboard.SetFileDropList(paths);
        }
    }

    private void SchedulePendingRename(FileSystemItem item)
    {
        CancelPendingRename();
        // The delay equals the system double-click time. The mouse-down handler cancels the timer,
        // so a second click within that time becomes a double-click and not a rename.
        _pendingRenameTimer = new() { Interval = TimeSpan.FromMilliseconds(WinForms.SystemInformation.DoubleClickTime) };
        _pendingRenameTimer.Tick += (_, _) =>
        {
            // The timer fires once. Editing starts only if the same item is still selected and not
            // already being edited.
            CancelPendingRename();
            if (ReferenceEquals(ExplorerTree.SelectedItem, item) && !item.IsEditing)
            {
                item.IsEditing = true;
            }
        };
        _pendingRenameTimer.Start();
    }

    private void CancelPendingRename()
    {
        _pendingRenameTimer?.Stop();
        _pendingRenameTimer = null;
    }

    /// <summary>Fills the rename box as it opens, focuses it and selects the name before the extension.</summary>
    private void RenameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox { IsVisible: true, DataContext: FileSystemItem item } box)
        {
            return;
        }

        box.Text = item.Name;
        box.Focus();
        // Selects the name without its extension. For example, report.txt selects the six letters
        // of report. For .gitignore the name without extension is empty, so nothing is selected.
        box.Select(0, Path.GetFileNameWithoutExtension(item.Name).Length);
    }

    private void RenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: FileSystemItem item } box)
        {
            return;
        }

        // Escape clears IsEditing first. The lost-focus event that follows then reaches
        // CommitRename, which returns without renaming.
        if (e.Key == Key.Escape)
        {
            item.IsEditing = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitRename(item, box.Text);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box commits the text, just as Enter does.
    /// </summary>
    private void RenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: FileSystemItem item } box)
        {
            CommitRename(item, box.Text);
        }
    }

    private void CommitRename(FileSystemItem item, string newName)
    {
        // Enter and the lost-focus event that follows both call this method. The IsEditing check
        // makes only the first call do anything.
        if (!item.IsEditing)
        {
            return;
        }

        item.IsEditing = false;
        // Empty or unchanged names, and items without a parent folder, just end editing and rename
        // nothing.
        if (string.IsNullOrWhiteSpace(newName) || newName == item.Name || item.Parent is not { } folder)
        {
            return;
        }

        if (!FileOperationService.TryRename(item.FullPath, newName, out var error))
        {
            System.Windows.MessageBox.Show(this, error, Strings.RenameFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reloads the parent folder and selects the renamed entry under its new path.
        RefreshFolderPreservingState(folder, Path.Combine(folder.FullPath, newName));
    }

    private void ToggleBookmark(FileSystemItem item)
    {
        // The bookmark state is saved right away. The list is then refreshed and resynced so it
        // reflects the change.
        item.IsBookmarked = !item.IsBookmarked;
        SaveSettings();
        BookmarksList.Items.Refresh();
        SyncBookmarkPanelToSelection();
    }

    private void SyncBookmarkPanelToSelection()
    {
        // Matches the current selection against the saved bookmark paths. With no selection or no
        // match, the bookmark list ends up with nothing selected.
        BookmarksList.SelectedItem = _selectedItem == null
            ? null
            : _settings.Bookmarks.FirstOrDefault(path => FileSystemItem.SamePath(path, _selectedItem.FullPath));
    }

    private void OpenFolderSortMenu(FileSystemItem folder, UIElement anchor)
    {
        // A new menu is built on every open. Its check mark shows the folder's current sort order.
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var (order, header) in new[] { (FolderSortOrder.Name, Strings.SortByName), (FolderSortOrder.DateModified, Strings.SortByDateModified) })
        {
            var option = new MenuItem { Header = header, IsChecked = folder.SortOrder == order };
            // Each lambda captures the order of its own loop pass. Choosing an option saves it and
            // reloads the folder while keeping its state.
            option.Click += (_, _) =>
            {
                folder.SortOrder = order;
                SaveSettings();
                RefreshFolderPreservingState(folder);
            };
            menu.Items.Add(option);
        }
        menu.IsOpen = true;
    }

    /// <summary>Takes the tree to path: expands the folders on the way, selects its row and brings it into view.</summary>
    private void NavigateTo(string path)
    {
        // Nothing happens when the path is already selected or when no root can expand to it. The
        // roots are tried in order and the first match wins. Folders opened on the way are
        // recorded in _foldersExpandedByNavigation.
        if (_selectedItem != null && FileSystemItem.SamePath(_selectedItem.FullPath, path)
            || _roots.Select(root => root.ExpandTo(path, _foldersExpandedByNavigation)).FirstOrDefault(item => item != null) is not { } target)
        {
            return;
        }

        target.IsSelected = true;
        // UpdateLayout creates the containers for the rows that were just expanded. Without it,
        // ContainerFromItem would return null for them.
        ExplorerTree.UpdateLayout();
        // The stack yields the chain from root to target. Each container is then looked up inside
        // its parent's container, one level at a time.
        var chain = new Stack<FileSystemItem>();
        for (var item = target; item != null; item = item.Parent)
        {
            chain.Push(item);
        }
        ItemsControl? row = ExplorerTree;
        foreach (var item in chain)
        {
            row = row?.ItemContainerGenerator.ContainerFromItem(item) as ItemsControl;
        }
        // If the container is missing at any level, row becomes null and nothing is scrolled.
        row?.BringIntoView();
    }

    /// <summary>Collapses the folders that navigation expanded and that are neither newSelection nor one of its ancestors.</summary>
    private void ReHideFoldersLeftBehind(FileSystemItem? newSelection)
    {
        // The new selection and all of its ancestors stay open. With a null selection, every
        // folder that navigation expanded is collapsed.
        var kept = new HashSet<FileSystemItem>();
        for (var item = newSelection; item != null; item = item.Parent)
        {
            kept.Add(item);
        }

        // ToList takes a copy, so entries can be removed from the list while looping over it.
        foreach (var folder in _foldersExpandedByNavigation.Where(f => !kept.Contains(f)).ToList())
        {
            folder.IsExpanded = false;
            _foldersExpandedByNavigation.Remove(folder);
        }
    }

    private void FavoritesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FavoritesList.SelectedItem is not Favorite favorite)
        {
            return;
        }

        _isNavigatingFromFavorite = true;
        try
        {
            NavigateTo(favorite.Path);
        }
        finally
        {
            _isNavigatingFromFavorite = false;
        }
    }

    /// <summary>
    /// Navigates to the path chosen in any list whose items are plain path strings.
    /// </summary>
    private void PathList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedItem: string path })
        {
            NavigateTo(path);
        }
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Searches the selected folder, or the parent folder of a selected file. Empty text or no
        // selection clears the results.
        var folder = _selectedItem?.IsDirectory == true ? _selectedItem : _selectedItem?.Parent;
        SearchResultsList.ItemsSource = folder == null || SearchBox.Text.Length == 0
            ? null
            : FileSearchService.Search(folder.FullPath, SearchBox.Text, SearchResultLimit);
    }

    private void SearchResultRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem row)
        {
            PrepareSearchRowContextMenu(row);
        }
    }

    private void PrepareSearchRowContextMenu(ListBoxItem row)
    {
        row.IsSelected = true;
        row.Focus();
        if (row.ContextMenu is { Items: { Count: >= 2 } items }
            && items[0] is MenuItem thumbnailRow
            && items[1] is Separator noImageSeparator)
        {
            // Search results are bound as plain path strings. A folder path is likely to fail
            // decoding as an image, and the preview row is then hidden.
            UpdateThumbnailRow(thumbnailRow, noImageSeparator, row.DataContext as string);
        }
    }
}
