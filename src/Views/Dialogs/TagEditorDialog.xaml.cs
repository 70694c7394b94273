/*
 * Binds the tag editor view model, gives it this window, then loads data on Loaded.
 */
using System.Windows;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Dialogs;

public partial class TagEditorDialog : Window
{
	public TagEditorDialog(TagEditorViewModel vm)
	{
		InitializeComponent();
		DataContext = vm;
		vm.SetWindow(this);
		Loaded += async (_, _) => await vm.LoadAsync();
	}
}
