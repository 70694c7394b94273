/*
 * Makes the project list a drop target for assets. Drag enter and drag over put a border on the
 * project item under the cursor. Drag leave clears it only once the cursor is outside the list
 * bounds, and drop clears it, finds the project under the drop point and passes the Asset array to
 * the view model. The "MaterialManager.Assets" format string ties these handlers to whatever drag
 * source publishes assets under that name. Double-clicking the project asset list runs the play
 * command when an item is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialManager.Models;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class ProjectPanel : UserControl
{
    // 現在ハイライト中のプロジェクトアイテム
    private ListBoxItem? _highlightedItem;

    public ProjectPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 指定座標に対応する ListBoxItem を BorderBrush でハイライトする。
    /// </summary>
    private void SetHighlightAtPoint(Point point)
    {
        // Clearing first keeps the border on at most one item, and a point over no item leaves
        // nothing highlighted.
        ClearHighlight();

        // マウス座標のヒットテストで ListBoxItem を探す
        var target = ProjectListBox.InputHitTest(point) as DependencyObject;

        // Walks up the visual tree from the element hit, such as a TextBlock inside the item
        // template, to the ListBoxItem that contains it. A null hit over empty space skips the
        // loop.
        while (target is not null)
        {
            if (target is ListBoxItem item)
            {
                // A new brush in a fixed RGB colour is created on every call, and DragOver calls
                // this repeatedly.
                item.BorderBrush     = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 120, 215));
                item.BorderThickness = new Thickness(2);
                _highlightedItem     = item;
                break;
            }
            target = System.Windows.Media.VisualTreeHelper.GetParent(target);
        }
    }

    private void ClearHighlight()
    {
        if (_highlightedItem is null) return;
        _highlightedItem.BorderBrush     = null;
        _highlightedItem.BorderThickness = new Thickness(0);
        _highlightedItem                 = null;
    }

    private void OnProjectDragEnter(object sender, DragEventArgs e)
    {
        // Drags carrying other data are ignored here and left unhandled.
        if (!e.Data.GetDataPresent("MaterialManager.Assets")) return;
        SetHighlightAtPoint(e.GetPosition(ProjectListBox));
        e.Handled = true;
    }

    private void OnProjectDragLeave(object sender, DragEventArgs e)
    {
        // DragLeave は子要素からも発火するため、リストボックス領域外に出たときだけクリアする
        var pos = e.GetPosition(ProjectListBox);
        // The position is relative to the list box, so inside means from 0 to ActualWidth and from
        // 0 to ActualHeight. Points exactly on the edge count as inside.
        if (pos.X < 0 || pos.Y < 0 || pos.X > ProjectListBox.ActualWidth || pos.Y > ProjectListBox.ActualHeight)
        {
            ClearHighlight();
        }
    }

    private void OnProjectDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent("MaterialManager.Assets"))
        {
            // Copy is the only effect offered, and None marks other data as not droppable here.
            e.Effects = DragDropEffects.Copy;
            SetHighlightAtPoint(e.GetPosition(ProjectListBox));
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void OnProjectAssetDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ProjectViewModel vm) return;
        if (ProjectAssetListBox.SelectedItem is null) return;
        vm.PlayProjectAssetCommand.Execute(null);
    }

    private void OnProjectDrop(object sender, DragEventArgs e)
    {
        ClearHighlight();

        if (DataContext is not ProjectViewModel vm) return;
        if (!e.Data.GetDataPresent("MaterialManager.Assets")) return;
        // The data must be an Asset array itself. Other collection types are rejected.
        if (e.Data.GetData("MaterialManager.Assets") is not Asset[] assets) return;
        if (assets.Length == 0) return;

        // ドロップ座標から ListBoxItem を特定
        var dropPos = e.GetPosition(ProjectListBox);
        var project = GetItemAtPoint<Project>(ProjectListBox, dropPos);
        // Dropping on empty list space, where no item holds a Project, does nothing.
        if (project is null) return;

        vm.DropAssetsToProjectAsync(project, assets);
        e.Handled = true;
    }

    /// <summary>
    /// Uses the same upward walk as SetHighlightAtPoint but returns the item's DataContext when it
    /// is a T. An item whose data is not a T is passed over, and the walk continues to its parents.
    /// </summary>
    private static T? GetItemAtPoint<T>(ListBox listBox, Point point) where T : class
    {
        var hit = listBox.InputHitTest(point) as DependencyObject;
        while (hit is not null)
        {
            if (hit is ListBoxItem item && item.DataContext is T result) return result;
            hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
        }
        return null;
    }
}
