/*
 * Keeps the tree's list of watched folders in step with the watch-folder service, and starts a
 * file watcher and a background asset scan for each folder it loads or adds. WatchFolders holds
 * light item view models built from WatchFolder records. Rescans fetch the full records again from
 * the service. SelectedFolder, set from the view, is the folder that the rescan-one, open and
 * remove commands act on.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Models;
using MaterialManager.Services;

namespace MaterialManager.ViewModels;

public partial class FolderTreeViewModel : ViewModelBase
{
    private readonly WatchFolderService _watchFolderService;
    private readonly AssetScannerService _scanner;
    private readonly FolderWatcherService _watcher;
    private readonly LogService _log;
    private readonly SettingsService _settingsService;

    public ObservableCollection<WatchFolderItemViewModel> WatchFolders { get; } = [];

    [ObservableProperty] private WatchFolderItemViewModel? _selectedFolder;

    public FolderTreeViewModel(
        WatchFolderService watchFolderService,
        AssetScannerService scanner,
        FolderWatcherService watcher,
        LogService log,
        SettingsService settingsService)
    {
        _watchFolderService = watchFolderService;
        _scanner = scanner;
        _watcher = watcher;
        _log = log;
        _settingsService = settingsService;
    }

    public async Task LoadAsync()
    {
        var folders = await _watchFolderService.GetAllAsync();
        // Clearing first means that a second call to LoadAsync replaces the list instead of
        // appending to it.
        WatchFolders.Clear();
        foreach (var f in folders)
        {
            WatchFolders.Add(new WatchFolderItemViewModel(f));
            _watcher.Watch(f);
            // The scan is started without being awaited, so LoadAsync returns before any folder
            // has finished scanning.
            _ = Task.Run(() => _scanner.ScanFolderAsync(f));
        }
    }

    [RelayCommand]
    public async Task AddFolderAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
        // The match ignores case, so "D:\Assets" and "d:\assets" count as the same folder and the
        // second is skipped.
        if (WatchFolders.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return;

        // The RecursiveScan setting is read at the moment of adding and passed in with the path.
        var folder = await _watchFolderService.AddAsync(path, _settingsService.LoadSettings().RecursiveScan);
        WatchFolders.Add(new WatchFolderItemViewModel(folder));
        _log.Info($"監視フォルダ追加: {path}");

        _watcher.Watch(folder);
        // Unlike the other scans, this one is awaited, so the command stays running until the new
        // folder's first scan completes.
        await Task.Run(() => _scanner.ScanFolderAsync(folder));
    }

    [RelayCommand]
    public async Task RescanAllAsync()
    {
        var folders = await _watchFolderService.GetAllAsync();
        _log.Info($"全フォルダ再スキャン開始: {folders.Count} フォルダ");
        foreach (var folder in folders)
        {
            _ = Task.Run(() => _scanner.ScanFolderAsync(folder));
        }
    }

    [RelayCommand]
    public async Task RescanFolderAsync()
    {
        if (SelectedFolder == null) return;

        var folders = await _watchFolderService.GetAllAsync();
        // The record is looked up again by Id because the item view model carries only Id and
        // Path.
        var folder = folders.FirstOrDefault(f => f.Id == SelectedFolder.Id);
        if (folder != null)
        {
            _log.Info($"フォルダ再スキャン: {folder.Path}");
            _ = Task.Run(() => _scanner.ScanFolderAsync(folder));
        }
    }

    [RelayCommand]
    private void OpenInExplorer()
    {
        if (SelectedFolder == null) return;
        if (!Directory.Exists(SelectedFolder.Path)) return;
        // The path is wrapped in quotes so that a path containing spaces reaches explorer.exe as
        // one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{SelectedFolder.Path}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    public async Task RemoveFolderAsync()
    {
        if (SelectedFolder == null) return;
        // The path is captured here because SelectedFolder is set to null before the folder's
        // assets are removed.
        var path = SelectedFolder.Path;
        _watcher.Unwatch(path);
        await _watchFolderService.RemoveAsync(SelectedFolder.Id);
        WatchFolders.Remove(SelectedFolder);
        SelectedFolder = null;
        await _scanner.RemoveAssetsByFolderAsync(path);
        _log.Info($"監視フォルダ削除: {path}");
    }
}

public partial class WatchFolderItemViewModel : ViewModelBase
{
    public Guid Id { get; }
    public string Path { get; }
    [ObservableProperty] private string _displayName;

    public WatchFolderItemViewModel(WatchFolder folder)
    {
        Id = folder.Id;
        Path = folder.Path;
        // For "D:\Sounds\" the separators are trimmed, giving "Sounds". For a root such as "C:\",
        // the trim leaves "C:", whose file name is empty, so the full path is shown instead.
        _displayName = System.IO.Path.GetFileName(folder.Path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : folder.Path;
    }
}
