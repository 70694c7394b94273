/*
 * Handles playback and drop targets for the collection list. Assets dragged in under the custom
 * asset format are added to whichever collection item lies under the pointer at drop time. The
 * drop overlay is shown on enter and hidden on drop or real exit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialManager.Models;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class CollectionPanel : UserControl
{
    public CollectionPanel()
    {
        InitializeComponent();
    }

    private void OnCollectionAssetDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not CollectionViewModel vm)
            return;

        if (vm.SelectedCollectionAsset == null)
            return;

        vm.PlayCollectionAssetCommand.Execute(null);
    }

    private void OnCollectionDragEnter(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("MaterialManager.Assets"))
            return;

        CollectionDropOverlay.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when the pointer moves between child elements, so the overlay is hidden
    /// only when the pointer is outside the list's bounds.
    /// </summary>
    private void OnCollectionDragLeave(object sender, DragEventArgs e)
    {
        var pos = e.GetPosition(CollectionListBox);
        if (pos.X < 0 || pos.Y < 0 ||
            pos.X > CollectionListBox.ActualWidth ||
            pos.Y > CollectionListBox.ActualHeight)
        {
            CollectionDropOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCollectionDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent("MaterialManager.Assets")
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnCollectionDrop(object sender, DragEventArgs e)
    {
        CollectionDropOverlay.Visibility = Visibility.Collapsed;

        if (DataContext is not CollectionViewModel vm)
            return;

        if (!e.Data.GetDataPresent("MaterialManager.Assets"))
            return;

        var assets = e.Data.GetData("MaterialManager.Assets") as Asset[];
        if (assets == null || assets.Length == 0)
            return;

        // A drop on empty list space finds no collection and is ignored.
        var targetCollection = GetItemAtPoint<Collection>(CollectionListBox, e.GetPosition(CollectionListBox));
        if (targetCollection == null)
            return;

        vm.DropAssetsToCollectionAsync(targetCollection, assets);
        e.Handled = true;
    }

    /// <summary>
    /// Hit-tests the point, then walks up the visual tree to the first ListBoxItem whose data is a
    /// T. Returns null if there is none.
    /// </summary>
    private static T? GetItemAtPoint<T>(ListBox listBox, Point point) where T : class
    {
        var dep = listBox.InputHitTest(point) as DependencyObject;
        while (dep != null)
        {
            if (dep is ListBoxItem lbItem && lbItem.DataContext is T item)
                return item;
            dep = VisualTreeHelper.GetParent(dep);
        }
        return null;
    }
}
