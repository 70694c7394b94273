/*
 * Code-behind for the asset browser, turning raw input into view-model calls. Keys map to delete,
 * preview, rescan, search focus and grid arrow navigation; dropped files go to import; selection
 * changes are pushed to the view model. Pressing on empty grid space starts a rubber-band
 * selection that holds mouse capture until release. Pressing on an item and moving past the system
 * drag threshold starts a drag-out. The mouse-down handler snapshots the selection first, and the
 * mouse-move handler reads that snapshot later, so these two must stay paired.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialManager.Models;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class AssetBrowserPanel : UserControl
{
    /// <summary>
    /// Position of the last left press in window coordinates, compared on mouse move against the
    /// system drag thresholds.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Set for the duration of the blocking drag call so further moves don't start a second drag.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// True from a press on empty grid space until mouse-up or lost capture; while set, drag-out is
    /// suppressed.
    /// </summary>
    private bool _isRubberBanding;
    private Point _rubberBandOrigin;
    /// <summary>
    /// Multi-selection snapshot taken at mouse-down; empty means the drag falls back to the live
    /// selection.
    /// </summary>
    private Asset[] _dragAssets = [];

    public AssetBrowserPanel()
    {
        InitializeComponent();
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>
    /// Delete and Enter act for any list this handler is attached to. Arrow keys are only remapped
    /// for the grid list, where Up and Down jump a full row.
    /// </summary>
    private void OnAssetListKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not AssetBrowserViewModel vm)
            return;

        if (e.Key == Key.Delete)
        {
            if (vm.DeleteSelectedAssetsCommand.CanExecute(null))
                vm.DeleteSelectedAssetsCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            vm.RequestPreview?.Invoke(vm.SelectedAsset);
            e.Handled = true;
            return;
        }

        if (sender != GridListBox)
            return;

        var listBox = GridListBox;
        var currentIndex = listBox.SelectedIndex;
        if (currentIndex < 0)
            return;

        // With 4 columns, Up from index 9 gives 5. Left from 0 gives -1, which the bounds check
        // below rejects, so the selection never wraps.
        var columnCount = EstimateColumnCount(listBox);

        int nextIndex;
        switch (e.Key)
        {
            case Key.Left:
                nextIndex = currentIndex - 1;
                break;
            case Key.Right:
                nextIndex = currentIndex + 1;
                break;
            case Key.Up:
                nextIndex = currentIndex - columnCount;
                break;
            case Key.Down:
                nextIndex = currentIndex + columnCount;
                break;
            default:
                return;
        }

        if (nextIndex < 0 || nextIndex >= listBox.Items.Count)
            return;

        listBox.SelectedIndex = nextIndex;
        listBox.ScrollIntoView(listBox.SelectedItem);
        e.Handled = true;
    }

    /// <summary>
    /// Divides the list width by the first realized item's width and rounds down, e.g. 530 / 120
    /// gives 4. Falls back to 1 before layout or when no container exists.
    /// </summary>
    private static int EstimateColumnCount(ListBox lb)
    {
        if (lb.ActualWidth <= 0.0)
            return 1;

        var first = lb.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
        if (first == null || first.ActualWidth <= 0.0)
            return 1;

        return Math.Max(1, (int)(lb.ActualWidth / first.ActualWidth));
    }

    /// <summary>
    /// Right-clicking an unselected item makes it the sole selection, while right-clicking an
    /// already selected item keeps the group. Marking the event handled stops later handlers from
    /// changing that selection.
    /// </summary>
    private void OnAssetListPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? dep = e.OriginalSource as DependencyObject;
        while (dep != null && dep is not ListBoxItem && dep is not ListViewItem)
            dep = VisualTreeHelper.GetParent(dep);

        if (dep is ListBoxItem lbItem)
        {
            if (!lbItem.IsSelected)
            {
                (ItemsControl.ItemsControlFromItemContainer(lbItem) as ListBox)?.UnselectAll();
                lbItem.IsSelected = true;
            }
            e.Handled = true;
        }
        else if (dep is ListViewItem lvItem)
        {
            if (!lvItem.IsSelected)
            {
                (ItemsControl.ItemsControlFromItemContainer(lvItem) as ListView)?.UnselectAll();
                lvItem.IsSelected = true;
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs in the tunnelling phase, so Ctrl+F and F5 work whichever child control has focus.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F5 && DataContext is AssetBrowserViewModel vm)
        {
            if (vm.RescanCommand.CanExecute(null))
                vm.RescanCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not AssetBrowserViewModel vm)
            return;

        if (sender is not ListBox listBox)
            return;

        vm.UpdateSelection(listBox.SelectedItems);
    }

    private void OnAssetDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not AssetBrowserViewModel vm)
            return;

        if (e.OriginalSource is not FrameworkElement fe)
            return;

        if (fe.DataContext is not Asset asset)
            return;

        vm.RequestPreview?.Invoke(asset);
    }

    private void OnFileDragEnter(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        DropOverlay.Visibility = Visibility.Visible;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnFileDragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Entries for which File.Exists is false, such as folders, are skipped. The rest are imported
    /// one at a time, in drop order.
    /// </summary>
    private async void OnFileDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return;

        if (DataContext is not AssetBrowserViewModel vm)
            return;

        foreach (var path in paths.Where(File.Exists))
            await vm.ImportFileAsync(path);
    }

    /// <summary>
    /// Runs before the list processes the click, so a press on an already selected item inside a
    /// multi-selection saves the whole selection before the click can narrow it. Only in that case
    /// does the snapshot become non-empty.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        _dragStartPoint = e.GetPosition(null);
        _isDragging = false;
        _dragAssets = [];

        if (DataContext is not AssetBrowserViewModel vm)
            return;

        if (vm.SelectedAssets.Count <= 1)
            return;

        var clickedItem = (e.OriginalSource as FrameworkElement)?.DataContext;
        if (clickedItem is not Asset clicked)
            return;

        if (vm.SelectedAssets.Any(a => a.Id == clicked.Id))
        {
            _dragAssets = vm.SelectedAssets.ToArray();
        }
    }

    /// <summary>
    /// Presses on an item or a scrollbar are left to the list. Anything else clears the selection
    /// and starts a zero-size band at the press point.
    /// </summary>
    private void OnGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsHitOnListBoxItem(e.OriginalSource as DependencyObject))
            return;

        _isRubberBanding = true;
        _rubberBandOrigin = e.GetPosition(GridListBox);
        GridListBox.UnselectAll();
        Canvas.SetLeft(RubberBandRect, _rubberBandOrigin.X);
        Canvas.SetTop(RubberBandRect, _rubberBandOrigin.Y);
        RubberBandRect.Width = 0.0;
        RubberBandRect.Height = 0.0;
        RubberBandRect.Visibility = Visibility.Visible;
        // Capture keeps move and up events arriving when the pointer leaves the list during the
        // band drag.
        GridListBox.CaptureMouse();
        e.Handled = true;
    }

    private void OnGridMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isRubberBanding || e.LeftButton != MouseButtonState.Pressed)
            return;

        var current = e.GetPosition(GridListBox);
        // Normalizes the band so it can be dragged in any direction, e.g. origin (100,50) and
        // pointer (40,80) give x 40, y 50, width 60, height 30.
        var x = Math.Min(_rubberBandOrigin.X, current.X);
        var y = Math.Min(_rubberBandOrigin.Y, current.Y);
        var w = Math.Abs(current.X - _rubberBandOrigin.X);
        var h = Math.Abs(current.Y - _rubberBandOrigin.Y);

        Canvas.SetLeft(RubberBandRect, x);
        Canvas.SetTop(RubberBandRect, y);
        RubberBandRect.Width = w;
        RubberBandRect.Height = h;

        SelectItemsInRect(new Rect(x, y, w, h));
    }

    private void OnGridPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isRubberBanding)
            return;

        _isRubberBanding = false;
        RubberBandRect.Visibility = Visibility.Collapsed;
        GridListBox.ReleaseMouseCapture();
    }

    /// <summary>
    /// Capture can be lost without a mouse-up, for example when focus moves away. This ends the
    /// band without releasing capture again.
    /// </summary>
    private void OnGridLostMouseCapture(object? sender, MouseEventArgs e)
    {
        if (!_isRubberBanding)
            return;

        _isRubberBanding = false;
        RubberBandRect.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only realized containers are tested, so items whose container is null are skipped. Items
    /// outside the rectangle are deselected, which makes the band replace the selection rather than
    /// add to it.
    /// </summary>
    private void SelectItemsInRect(Rect selectionRect)
    {
        for (var i = 0; i < GridListBox.Items.Count; i++)
        {
            if (GridListBox.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem lbItem)
                continue;

            try
            {
                var itemBounds = lbItem.TransformToAncestor(GridListBox)
                    .TransformBounds(new Rect(0.0, 0.0, lbItem.ActualWidth, lbItem.ActualHeight));
                lbItem.IsSelected = selectionRect.IntersectsWith(itemBounds);
            }
            catch
            {
                // Invisible containers may not have valid transform
            }
        }
    }

    private static bool IsHitOnListBoxItem(DependencyObject? dep)
    {
        while (dep != null)
        {
            if (dep is ListBoxItem || dep is System.Windows.Controls.Primitives.ScrollBar)
                return true;
            dep = VisualTreeHelper.GetParent(dep);
        }
        return false;
    }

    /// <summary>
    /// Drag-out starts only when no band is active, the left button is held, the pointer has passed
    /// the thresholds, and it is over an Asset.
    /// </summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);

        if (_isRubberBanding)
            return;

        if (e.LeftButton != MouseButtonState.Pressed || _isDragging)
            return;

        var pos = e.GetPosition(null);
        var diff = _dragStartPoint - pos;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (DataContext is not AssetBrowserViewModel vm)
            return;

        var draggingAssets = _dragAssets.Length > 0 ? _dragAssets : vm.SelectedAssets;
        if (draggingAssets.Count == 0)
            return;

        var clickedItem = (e.OriginalSource as FrameworkElement)?.DataContext;
        if (clickedItem is not Asset)
            return;

        _isDragging = true;

        var assets = draggingAssets.ToArray();
        var paths = assets.Select(a => a.FilePath).ToArray();

        var data = new DataObject();
        // The custom format is what the collection panel accepts; the file-path list lets other
        // drop targets receive the files.
        data.SetData("MaterialManager.Assets", assets);
        data.SetData(DataFormats.FileDrop, paths);

        // DoDragDrop blocks until the drop ends, so the flag is cleared only once the drag is
        // over.
        DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Link);
        _isDragging = false;
    }
}
