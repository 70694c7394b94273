/*
 * Window that uses a DuplicateManagerViewModel as its data context and ignores the Close button
 * while that view model reports IsBusy.
 */
using System.Windows;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Dialogs;

public partial class DuplicateManagerDialog : Window
{
    public DuplicateManagerDialog(DuplicateManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        var vm = (DuplicateManagerViewModel)DataContext;
        if (vm.IsBusy) return;

        Close();
    }
}
