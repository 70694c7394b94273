/*
 * Passes the tree's selection to FolderTreeViewModel.SelectedFolder. A selected item of another
 * type gives null, and nothing happens when that view model is not the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class FolderTreePanel : UserControl
{
    private void TreeView_ItemSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is FolderTreeViewModel vm)
            vm.SelectedFolder = e.NewValue as WatchFolderItemViewModel;
    }
}
