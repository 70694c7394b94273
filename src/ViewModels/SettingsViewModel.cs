/*
 * Backs a settings dialog. The constructor loads stored settings into bindable properties and an
 * editable list of external apps, which the browse, add and remove commands change in memory only.
 * Save reloads the stored settings, overwrites only the fields edited here, writes them back and
 * then invokes CloseRequested. Cancel only invokes CloseRequested, so nothing is written. The view
 * must assign CloseRequested for either command to close the dialog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Models;
using MaterialManager.Services;
using Microsoft.Win32;

namespace MaterialManager.ViewModels;

/// <summary>
/// 設定ダイアログ用 ViewModel。
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;

    /// <summary>ダイアログを閉じるよう要求するコールバック（Code-Behind から設定）。</summary>
    public Action? CloseRequested { get; set; }

    [ObservableProperty]
    private string _defaultScanFolder = string.Empty;

    [ObservableProperty]
    private bool _recursiveScan = true;

    [ObservableProperty]
    private double _thumbnailSize = 130;

    [ObservableProperty]
    private int _maxConcurrency = 4;

    [ObservableProperty]
    private string _newAppName = string.Empty;

    [ObservableProperty]
    private string _newAppPath = string.Empty;

    public ObservableCollection<ExternalApp> ExternalApps { get; } = new();

    public SettingsViewModel(SettingsService settingsService)
    {
        _settingsService = settingsService;
        // Loading in the constructor fills the properties before the dialog binds to them.
        Load();
    }

    /// <summary>保存済みの設定の値で各プロパティを初期化する。</summary>
    public void Load()
    {
        var s = _settingsService.LoadSettings();
        DefaultScanFolder = s.DefaultScanFolder;
        RecursiveScan = s.RecursiveScan;
        ThumbnailSize = s.ThumbnailSize;
        MaxConcurrency = s.MaxConcurrency;
        // Clearing first keeps a repeated Load from duplicating entries.
        ExternalApps.Clear();
        foreach (var a in s.ExternalApps) ExternalApps.Add(a);
    }

    /// <summary>デフォルトフォルダの参照。</summary>
    [RelayCommand]
    private void BrowseDefaultFolder()
    {
        // An empty folder setting falls back to the user's Documents folder as the starting
        // directory.
        var dlg = new OpenFolderDialog
        {
            InitialDirectory = string.IsNullOrEmpty(DefaultScanFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : DefaultScanFolder,
            Title = "デフォルトフォルダを選択"
        };
        // ShowDialog returns a nullable bool, and only true updates the value, so cancelling the
        // picker keeps the previous folder.
        if (dlg.ShowDialog() == true) DefaultScanFolder = dlg.FolderName;
    }

    /// <summary>外部アプリ実行ファイルの参照。</summary>
    [RelayCommand]
    private void BrowseAppPath()
    {
        var dlg = new OpenFileDialog
        {
            Title = "実行ファイルを選択",
            Filter = "実行ファイル|*.exe|すべてのファイル|*.*"
        };
        if (dlg.ShowDialog() == true) NewAppPath = dlg.FileName;
    }

    /// <summary>外部アプリを追加する。</summary>
    [RelayCommand]
    private void AddExternalApp()
    {
        var name = NewAppName.Trim();
        var path = NewAppPath.Trim();
        // Trimming first means whitespace-only input counts as empty, so nothing is added and both
        // fields keep their text.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path)) return;
        ExternalApps.Add(new ExternalApp { Name = name, ExecutablePath = path });
        NewAppName = string.Empty;
        NewAppPath = string.Empty;
    }

    [RelayCommand]
    private void RemoveExternalApp(ExternalApp app) => ExternalApps.Remove(app);

    /// <summary>設定を保存して閉じる。</summary>
    [RelayCommand]
    private void Save()
    {
        // Reloading the stored settings keeps any fields this dialog does not edit instead of
        // resetting them.
        var s = _settingsService.LoadSettings();
        s.DefaultScanFolder = DefaultScanFolder;
        s.RecursiveScan = RecursiveScan;
        s.ThumbnailSize = ThumbnailSize;
        s.MaxConcurrency = MaxConcurrency;
        // Saving a plain list copy keeps the settings object from holding the bound collection.
        s.ExternalApps = new List<ExternalApp>(ExternalApps);
        _settingsService.SaveSettings(s);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();
}
