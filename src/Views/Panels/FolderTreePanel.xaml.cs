/*
 * Lets the user pick a folder with a file dialog and passes it to the folder-tree view model's add
 * command. Settings are read on each click for the initial directory.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MaterialManager.Services;
using MaterialManager.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace MaterialManager.Views.Panels;

public partial class FolderTreePanel : UserControl
{
    public FolderTreePanel()
    {
        InitializeComponent();
    }

    private async void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        // File-existence and name checks are off and a placeholder file name is set, so the user
        // can confirm with only a folder open. The folder is then taken as the directory part of
        // the returned path.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "監視フォルダを選択してください",
            InitialDirectory = ((App)Application.Current).Services.GetRequiredService<SettingsService>().LoadSettings().DefaultScanFolder,
            ValidateNames = false,
            CheckFileExists = false,
            CheckPathExists = true,
            FileName = "フォルダを選択"
        };

        if (dialog.ShowDialog() != true)
            return;

        var folderPath = Path.GetDirectoryName(dialog.FileName);
        if (string.IsNullOrEmpty(folderPath))
            return;

        if (DataContext is FolderTreeViewModel vm)
            await vm.AddFolderCommand.ExecuteAsync(folderPath);
    }
}
