/*
 * Hosts the settings view model and lets it close this window through CloseRequested.
 */
using System.Windows;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Dialogs;

public partial class SettingsDialog : Window
{
	public SettingsDialog(SettingsViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;
		viewModel.CloseRequested = Close;
	}
}
