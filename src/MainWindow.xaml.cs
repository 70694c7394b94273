/*
 * Code-behind for the main window that restores the saved theme and language when it is built and
 * routes menu clicks to dialogs, services and view-model commands. Settings are never cached here:
 * each change reloads them from SettingsService, edits one field and saves them back. Services
 * that are not passed to the constructor are looked up from App.Services when a click needs them.
 * The Pane fields name the current AvalonDock items and are swapped for new objects by the layout
 * reset, so title refresh and pane toggling always act on whatever those fields hold at the time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AvalonDock.Layout;
using MaterialManager.Models;
using MaterialManager.Services;
using MaterialManager.ViewModels;
using MaterialManager.Views.Dialogs;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace MaterialManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared with the tag-edit handler and the settings dialog flow; its ThumbnailSize is updated
    /// after settings close.
    /// </summary>
    private readonly AssetBrowserViewModel _assetBrowser;
    private readonly SettingsService _settingsService;

    public MainWindow(MainViewModel viewModel, AssetBrowserViewModel assetBrowser, SettingsService settingsService)
    {
        InitializeComponent();
        DataContext = viewModel;
        _assetBrowser = assetBrowser;
        _settingsService = settingsService;
        // The event supplies the assets to edit; the handler opens the tag editor for exactly that
        // list.
        assetBrowser.TagEditRequested += OnTagEditRequested;

        // 保存済みテーマをロード時に適用
        var settings = settingsService.LoadSettings();
        var theme = settings.ThemeName;
        // A stored name other than "Light" or "Dark" leaves both items unchecked, while
        // ApplyDockTheme would still pick the light dock theme.
        MenuThemeLight.IsChecked = theme == "Light";
        MenuThemeDark.IsChecked = theme == "Dark";
        // The theme read here is captured by the lambda, so the dock theme is applied once, when
        // the window has loaded.
        Loaded += (_, _) => ApplyDockTheme(theme);

        // 保存済み言語を反映
        App.ApplyLanguage(settings.Language);
        // As with the theme, a language code other than "ja" or "en" leaves both items unchecked.
        MenuLangJa.IsChecked = settings.Language == "ja";
        MenuLangEn.IsChecked = settings.Language == "en";

        // ドックペインのタイトルは起動・言語切替時に再評価
        App.LanguageChanged += RefreshPaneTitles;
        RefreshPaneTitles();
    }

    /// <summary>
    /// FindResource throws when a key is missing, and `as string` yields null for a non-string
    /// resource. The method writes to the current Pane fields, so it must run again after those
    /// fields are replaced.
    /// </summary>
    private void RefreshPaneTitles()
    {
        PaneProject.Title = FindResource("Pane.Project") as string;
        PaneCollection.Title = FindResource("Pane.Collection") as string;
        PaneFolder.Title = FindResource("Pane.Folder") as string;
        PaneTag.Title = FindResource("Pane.Tag") as string;
        PanePreview.Title = FindResource("Pane.Preview") as string;
        PaneMetadata.Title = FindResource("Pane.Metadata") as string;
        PaneLog.Title = FindResource("Pane.Log") as string;
        PaneAssetBrowser.Title = FindResource("Pane.AssetBrowser") as string;
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        var vm = (SettingsViewModel)app.Services.GetService(typeof(SettingsViewModel))!;
        // Load runs before the dialog opens so that it shows the persisted values.
        vm.Load(); // 現在の値を反映
        var dialog = new SettingsDialog(vm) { Owner = this };
        dialog.ShowDialog();
        // Runs however the dialog closed: a saved size takes effect, and a cancelled dialog simply
        // reapplies the stored value.
        _assetBrowser.ThumbnailSize = _settingsService.LoadSettings().ThumbnailSize;
    }

    private void OnKeyboardShortcutsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new KeyboardShortcutsDialog { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Unlike FindResource, TryFindResource returns null for a missing key, so a missing key yields
    /// the fallback text instead of an exception.
    /// </summary>
    private static string L(string key, string fallback = "") =>
        Application.Current.TryFindResource(key) as string ?? fallback;

    private async void OnBackupClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = L("BK.SaveDialogTitle", "バックアップの保存先を選択"),
            Filter = L("BK.FilterZip", "ZIP ファイル|*.zip"),
            FileName = $"MaterialManager_backup_{System.DateTime.Now:yyyyMMdd_HHmmss}.zip"
        };
        // ShowDialog returns bool?, so both false and null count as cancel.
        if (dialog.ShowDialog(this) != true) return;

        // As an async void handler, any exception escaping here would go to the dispatcher, so
        // failures are shown in a message box instead.
        try
        {
            await BackupService.BackupAsync(dialog.FileName);
            MessageBox.Show(L("BK.DoneMsg", "バックアップが完了しました。"), L("BK.DoneTitle", "バックアップ完了"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The resource text carries a {0} placeholder that receives the exception message.
            MessageBox.Show(string.Format(L("BK.ErrorMsg", "バックアップに失敗しました。\n{0}"), ex.Message), L("Msg.Error", "エラー"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("BK.OpenDialogTitle", "復元するバックアップファイルを選択"),
            Filter = L("BK.FilterZip", "ZIP ファイル|*.zip")
        };
        if (dialog.ShowDialog(this) != true) return;

        var confirm = MessageBox.Show(
            L("BK.ConfirmMsg", "バックアップから復元すると現在のデータが上書きされます。\n続行しますか？\n\n復元後はアプリを再起動してください。"),
            L("Msg.Confirm", "確認"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Only an explicit Yes continues; nothing is overwritten before this point.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await BackupService.RestoreAsync(dialog.FileName);
            // The window reloads no data after a restore; the message asks the user to restart the
            // app.
            MessageBox.Show(L("BK.RestoreDoneMsg", "復元が完了しました。アプリを再起動してください。"), L("BK.RestoreDoneTitle", "復元完了"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(L("BK.RestoreErrorMsg", "復元に失敗しました。\n{0}"), ex.Message), L("Msg.Error", "エラー"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnLibraryStatsClick(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        var assetVm = (AssetBrowserViewModel)app.Services.GetService(typeof(AssetBrowserViewModel))!;
        var projectService = (ProjectService)app.Services.GetService(typeof(ProjectService))!;
        var watchFolderService = (WatchFolderService)app.Services.GetService(typeof(WatchFolderService))!;

        var projects = await projectService.GetAllProjectsAsync();
        var watchFolders = await watchFolderService.GetAllAsync();

        var dialog = new LibraryStatsDialog(
            [.. assetVm.Assets],
            projects.Count,
            watchFolders.Count)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private async void OnTagEditRequested(object? sender, IReadOnlyList<Asset> assets)
    {
        var app = (App)Application.Current;
        var tagService = (Services.TagService)app.Services.GetService(typeof(Services.TagService))!;
        var vm = new TagEditorViewModel(tagService, assets);
        var dialog = new TagEditorDialog(vm) { Owner = this };
        dialog.ShowDialog();
        // Tags are reloaded after the modal editor closes, whether or not anything changed.
        await _assetBrowser.ReloadTagsAsync();
    }

    private async void OnAddFolderMenuClick(object sender, RoutedEventArgs e)
    {
        // A file dialog stands in as a folder picker. With name validation and the file-existence
        // check off, the placeholder name is accepted as is, and its directory becomes the chosen
        // folder: D:\Assets\<placeholder> yields D:\Assets.
        var dialog = new OpenFileDialog
        {
            Title = "監視フォルダを選択してください",
            InitialDirectory = _settingsService.LoadSettings().DefaultScanFolder,
            ValidateNames = false,
            CheckFileExists = false,
            CheckPathExists = true,
            FileName = "フォルダを選択",
        };
        if (dialog.ShowDialog() != true) return;

        var selectedFolder = System.IO.Path.GetDirectoryName(dialog.FileName);
        // GetDirectoryName returns null for a root-only path, so such a selection is ignored.
        if (string.IsNullOrEmpty(selectedFolder)) return;

        var vm = (MainViewModel)DataContext;
        await vm.FolderTree.AddFolderCommand.ExecuteAsync(selectedFolder);
    }

    private void OnViewGridClick(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        vm.AssetBrowser.IsGridView = true;
    }

    private void OnViewListClick(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        vm.AssetBrowser.IsGridView = false;
    }

    private void OnTogglePaneClick(object sender, RoutedEventArgs e)
    {
        // One handler serves seven menu items, which are told apart by their XAML names.
        if (sender is not MenuItem menuItem) return;

        // メニュー名から AnchorableItem を解決
        var pane = menuItem.Name switch
        {
            "MenuProject"    => PaneProject,
            "MenuCollection" => PaneCollection,
            "MenuFolder"     => PaneFolder,
            "MenuTag"        => PaneTag,
            "MenuPreview"    => PanePreview,
            "MenuMetadata"   => PaneMetadata,
            "MenuLog"        => PaneLog,
            _                => null,
        };
        // An item with no matching pane, the asset browser among them, is ignored.
        if (pane is null) return;

        if (pane.IsHidden)
            pane.Show();
        else
            pane.Hide();

        // The check mark is read back from the pane's state rather than flipped, so it matches
        // whatever Show or Hide actually did.
        menuItem.IsChecked = !pane.IsHidden;
    }

    private void OnResetLayoutClick(object sender, RoutedEventArgs e)
    {
        // 現在のコンテンツをすべて退避してから Layout を再構築して Pane 変数を差し替える
        var cProject = PaneProject.Content!;
        var cCollection = PaneCollection.Content!;
        var cFolder = PaneFolder.Content!;
        var cTag = PaneTag.Content!;
        var cPreview = PanePreview.Content!;
        var cMetadata = PaneMetadata.Content!;
        var cLog = PaneLog.Content!;
        var cBrowser = PaneAssetBrowser.Content!;

        // 左: Project + Collection + Folder + Tag
        var leftPane = new LayoutAnchorablePane { DockWidth = new System.Windows.GridLength(220) };
        var newProject = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cProject };
        var newCollection = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cCollection };
        var newFolder = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cFolder };
        var newTag = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cTag };
        leftPane.Children.Add(newProject);
        leftPane.Children.Add(newCollection);
        leftPane.Children.Add(newFolder);
        leftPane.Children.Add(newTag);

        // 中央: Asset Browser（固定）
        var newBrowser = new LayoutDocument { CanClose = false, Content = cBrowser };
        var centerPane = new LayoutDocumentPane();
        centerPane.Children.Add(newBrowser);

        // 右: Preview + Metadata
        var newPreview = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cPreview };
        var newMetadata = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cMetadata };
        var rightPane = new LayoutAnchorablePane { DockWidth = new System.Windows.GridLength(260) };
        rightPane.Children.Add(newPreview);
        rightPane.Children.Add(newMetadata);

        // 下: Log
        var newLog = new LayoutAnchorable { CanClose = false, CanHide = false, Content = cLog };
        var bottomPane = new LayoutAnchorablePane { DockHeight = new System.Windows.GridLength(140) };
        bottomPane.Children.Add(newLog);

        // レイアウト構築: 縦（水平3段 / ログ）
        var hPanel = new LayoutPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        hPanel.Children.Add(leftPane);
        hPanel.Children.Add(centerPane);
        hPanel.Children.Add(rightPane);

        var vPanel = new LayoutPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        vPanel.Children.Add(hPanel);
        vPanel.Children.Add(bottomPane);

        // Assigning a new LayoutRoot drops the old layout. The old anchorables no longer belong to
        // it, which is why the fields are reassigned below.
        DockingManager.Layout = new LayoutRoot { RootPanel = vPanel };

        PaneProject = newProject;
        PaneCollection = newCollection;
        PaneFolder = newFolder;
        PaneTag = newTag;
        PanePreview = newPreview;
        PaneMetadata = newMetadata;
        PaneLog = newLog;
        PaneAssetBrowser = newBrowser;

        // The new items were created without titles, so the localized titles are applied to them
        // here.
        RefreshPaneTitles();

        // Every pane is visible in the rebuilt layout, so every toggle item is checked.
        MenuProject.IsChecked = true;
        MenuCollection.IsChecked = true;
        MenuFolder.IsChecked = true;
        MenuTag.IsChecked = true;
        MenuPreview.IsChecked = true;
        MenuMetadata.IsChecked = true;
        MenuLog.IsChecked = true;
    }

    private void OnDuplicateManagerClick(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        var viewModel = (DuplicateManagerViewModel)app.Services.GetService(typeof(DuplicateManagerViewModel))!;
        var dialog = new DuplicateManagerDialog(viewModel) { Owner = this };
        dialog.ShowDialog();
    }

    private async void OnRegenerateMissingClick(object sender, RoutedEventArgs e)
    {
        // This handler only awaits the view model's command, which is passed no parameter.
        await _assetBrowser.RegenerateMissingCommand.ExecuteAsync(null);
    }

    private async void OnRegenerateAllClick(object sender, RoutedEventArgs e)
    {
        await _assetBrowser.RegenerateAllCommand.ExecuteAsync(null);
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        // Any sender other than the Japanese item selects "en".
        var lang = ReferenceEquals(menuItem, MenuLangJa) ? "ja" : "en";

        App.ApplyLanguage(lang);
        MenuLangJa.IsChecked = lang == "ja";
        MenuLangEn.IsChecked = lang == "en";

        // The settings are loaded, changed and saved again so that the other stored fields keep
        // their values.
        var settings = _settingsService.LoadSettings();
        settings.Language = lang;
        _settingsService.SaveSettings(settings);
    }

    private void ApplyDockTheme(string themeName)
    {
        // Any name other than "Dark" selects the light dock theme.
        DockingManager.Theme = themeName == "Dark"
            ? new AvalonDock.Themes.Vs2013DarkTheme()
            : new AvalonDock.Themes.Vs2013LightTheme();
    }

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;

        var themeName = ReferenceEquals(menuItem, MenuThemeLight) ? "Light" : "Dark";
        // The application resources and the docking manager are themed by separate calls, and both
        // are needed for the whole window to switch.
        App.ApplyTheme(themeName);
        ApplyDockTheme(themeName);

        MenuThemeLight.IsChecked = themeName == "Light";
        MenuThemeDark.IsChecked = themeName == "Dark";

        // 設定を保存
        var settings = _settingsService.LoadSettings();
        settings.ThemeName = themeName;
        _settingsService.SaveSettings(settings);
    }
}
