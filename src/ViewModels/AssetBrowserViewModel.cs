using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;
using MaterialManager.Services;
using MaterialManager.Views.Dialogs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace MaterialManager.ViewModels;

public partial class AssetBrowserViewModel : ViewModelBase
{
    private readonly AssetScannerService _scanner;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly TagService _tagService;
    private readonly ExportService _exportService;
    private readonly WatchFolderService _watchFolderService;
    private readonly SettingsService _settingsService;
    private readonly LogService _log;

    /// <summary>
    /// Looks up a localized string in the application resources and returns the fallback when the
    /// key is absent or the resource is not a string.
    /// </summary>
    private static string L(string key, string fallback = "") =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? fallback;

    public ObservableCollection<Asset> Assets { get; } = [];
    /// <summary>
    /// The first entry is the sentinel that ApplyFilter and ClearAllFilters treat as no extension
    /// filter, so it must stay at index 0 and match those literals exactly.
    /// </summary>
    public ObservableCollection<string> AvailableExtensions { get; } = ["(すべて)"];
    public ObservableCollection<SelectableTag> AvailableTags { get; } = [];
    public ObservableCollection<SortOption> SortKeyOptions { get; } = new(SortOption.CreateAll());
    /// <summary>
    /// Replaced wholesale by UpdateSelection rather than mutated, so a list obtained earlier is not
    /// changed by later selection changes.
    /// </summary>
    private List<Asset> _selectedAssets = [];
    public IReadOnlyList<Asset> SelectedAssets => _selectedAssets;
    private HashSet<Guid> _selectedTagIds = [];
    public IReadOnlySet<Guid> SelectedTagIds => _selectedTagIds;
    /// <summary>
    /// Missing assets wait here until the dialog timer fires, so several reports arriving close
    /// together end up in one dialog.
    /// </summary>
    private readonly List<Asset> _pendingMissingAssets = [];

    public ICollectionView FilteredAssets { get; }

    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// Debounces typing: each keystroke restarts a 300 ms timer, so the view is refreshed once, 300
    /// ms after the last change, rather than on every character.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_filterTimer is null)
        {
            // The timer is created on first use, and its Tick handler is attached only then, so
            // repeated edits never stack handlers.
            _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _filterTimer.Tick += delegate
            {
                _filterTimer.Stop();
                FilteredAssets.Refresh();
            };
        }
        _filterTimer.Stop();
        _filterTimer.Start();
    }
    [ObservableProperty] private bool _isCaseSensitive;

    /// <summary>
    /// Case and regex toggles refresh at once, without the search debounce.
    /// </summary>
    partial void OnIsCaseSensitiveChanged(bool _)
    {
        FilteredAssets.Refresh();
    }
    [ObservableProperty] private bool _useRegex;

    partial void OnUseRegexChanged(bool _)
    {
        FilteredAssets.Refresh();
    }
    [ObservableProperty] private Asset? _selectedAsset;

    public event EventHandler<IReadOnlyList<Asset>>? TagEditRequested;
    public Action<Asset?>? RequestPreview { get; set; }
    public Action<Asset?>? RequestPreviewOnly { get; set; }

    /// <summary>
    /// Selection changes call only RequestPreviewOnly; RequestPreview is never invoked in this
    /// class.
    /// </summary>
    partial void OnSelectedAssetChanged(Asset? value)
    {
        RequestPreviewOnly?.Invoke(value);
    }

    /// <summary>
    /// Settings are loaded again on every read, so edits to the external app list show up without
    /// reloading this view model.
    /// </summary>
    public IReadOnlyList<ExternalApp> ExternalApps => _settingsService.LoadSettings().ExternalApps;

    [ObservableProperty] private bool _isGridView = true;
    /// <summary>
    /// Derived from IsGridView, so its change has to be raised by hand in OnIsGridViewChanged.
    /// </summary>
    public bool IsListView => !IsGridView;

    partial void OnIsGridViewChanged(bool _)
    {
        OnPropertyChanged(nameof(IsListView));
    }

    [ObservableProperty] private double _thumbnailSize = 130;
    /// <summary>
    /// Both heights follow the thumbnail size; at the default 130 they are 160 and 168.
    /// </summary>
    public double ThumbnailTotalHeight => ThumbnailSize + 30;
    public double ThumbnailCellHeight => ThumbnailSize + 38;

    partial void OnThumbnailSizeChanged(double _)
    {
        OnPropertyChanged(nameof(ThumbnailTotalHeight));
        OnPropertyChanged(nameof(ThumbnailCellHeight));
    }

    [ObservableProperty] private AssetTypeEnum? _selectedTypeFilter;
    [ObservableProperty] private bool _showFavoritesOnly;

    /// <summary>
    /// The extension list is rebuilt before the refresh so that it offers only extensions of the
    /// newly chosen type.
    /// </summary>
    partial void OnSelectedTypeFilterChanged(AssetTypeEnum? _)
    {
        UpdateAvailableExtensions();
        FilteredAssets.Refresh();
    }

    partial void OnShowFavoritesOnlyChanged(bool _)
        => FilteredAssets.Refresh();

    [ObservableProperty] private SortOption _selectedSortOption;
    [ObservableProperty] private bool _sortAscending = true;

    /// <summary>
    /// Every sort change is saved to settings first and then applied to the view.
    /// </summary>
    partial void OnSelectedSortOptionChanged(SortOption value)
    {
        SaveSortSettings();
        ApplySort();
    }

    partial void OnSortAscendingChanged(bool value)
    {
        SaveSortSettings();
        ApplySort();
    }

    [ObservableProperty] private DateTime? _dateFrom;
    [ObservableProperty] private DateTime? _dateTo;
    [ObservableProperty] private string? _selectedExtension;

    partial void OnDateFromChanged(DateTime? _)
    {
        FilteredAssets.Refresh();
    }

    partial void OnDateToChanged(DateTime? _)
    {
        FilteredAssets.Refresh();
    }

    partial void OnSelectedExtensionChanged(string? _)
    {
        FilteredAssets.Refresh();
    }
    /// <summary>
    /// Counts every loaded asset, including those hidden by filters.
    /// </summary>
    public int TotalCount => Assets.Count;
    public int FilteredCount => _filteredCount;
    public int SelectedCount { get; private set; }
    public string SelectedTotalSizeDisplay { get; private set; } = "0 B";
    /// <summary>
    /// Updated step by step from the view's change events instead of being recounted on each read.
    /// </summary>
    private int _filteredCount;
    private long _filteredTotalSize;
    public string FilteredTotalSizeDisplay => FormatFileSize(_filteredTotalSize);

    private DispatcherTimer? _filterTimer;
    private DispatcherTimer? _missingDialogTimer;

    public AssetBrowserViewModel(AssetScannerService scanner,
                                 IDbContextFactory<AppDbContext> dbFactory,
                                 TagService tagService,
                                 ExportService exportService,
                                 SettingsService settingsService,
                                 WatchFolderService watchFolderService,
                                 LogService log)
    {
        _scanner = scanner;
        _dbFactory = dbFactory;
        _tagService = tagService;
        _exportService = exportService;
        _settingsService = settingsService;
        _watchFolderService = watchFolderService;
        _log = log;
        // The scanner may raise these events from pool threads, since RescanAsync runs scans via
        // Task.Run, so every handler below dispatches to the UI thread.
        _scanner.AssetAdded += OnAssetAdded;
        _scanner.AssetRemoved += OnAssetRemoved;
        _scanner.AssetFileMissing += OnAssetFileMissing;
        _scanner.AssetParentSet += OnAssetParentSet;

        App.LanguageChanged += RefreshSortLabels;

        // 前回のソート設定を復元
        var saved = settingsService.LoadSettings();
        // The backing fields are set directly, which skips the change hooks, so restoring does not
        // write settings back or sort before FilteredAssets exists; an unknown saved key falls
        // back to the first option.
        _selectedSortOption = SortKeyOptions.FirstOrDefault(o => o.Key == saved.SortKey) ?? SortKeyOptions[0];
        _sortAscending = saved.SortAscending;
        _thumbnailSize = saved.ThumbnailSize;

        // The filter and sort are placed on the default view of Assets, which any other binding to
        // that default view shares.
        FilteredAssets = CollectionViewSource.GetDefaultView(Assets);
        FilteredAssets.Filter = ApplyFilter;
        ApplySort();

        // Assetsが変わったらTotalCountを更新
        Assets.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TotalCount));
        // Hooked up only after the filter and sort are in place.
        FilteredAssets.CollectionChanged += OnFilteredCollectionChanged;
    }

    /// <summary>
    /// Rebuilds the option objects and reselects by Key; the new selection goes through the
    /// property setter, so its change hook may save settings and reapply the sort.
    /// </summary>
    private void RefreshSortLabels()
    {
        // 言語切替時にソート表示名だけ更新（Keyと比較ロジックは変えない）
        var currentKey = SelectedSortOption?.Key;
        SortKeyOptions.Clear();
        foreach (var o in SortOption.CreateAll()) SortKeyOptions.Add(o);
        SelectedSortOption = SortKeyOptions.FirstOrDefault(o => o.Key == currentKey) ?? SortKeyOptions[0];
    }

    /// <summary>
    /// Keeps the visible count and byte total current from view notifications: Add and Remove
    /// adjust them by the changed items, and Reset, which Refresh raises, recounts the whole view.
    /// </summary>
    private void OnFilteredCollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                if (e.NewItems is not null)
                {
                    _filteredCount += e.NewItems.Count;
                    foreach (Asset a in e.NewItems) _filteredTotalSize += a.FileSize;
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                if (e.OldItems is not null)
                {
                    _filteredCount -= e.OldItems.Count;
                    foreach (Asset a in e.OldItems) _filteredTotalSize -= a.FileSize;
                }
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                // A Reset carries no item lists, so the totals are taken from a fresh pass over
                // the view.
                var current = FilteredAssets.Cast<Asset>().ToList();
                _filteredCount = current.Count;
                _filteredTotalSize = current.Sum(a => a.FileSize);
                break;
        }
        OnPropertyChanged(nameof(FilteredCount));
        OnPropertyChanged(nameof(FilteredTotalSizeDisplay));
    }

    private void SaveSortSettings()
    {
        var s = _settingsService.LoadSettings();
        // Saves "FileName" as the key when no option is selected.
        s.SortKey = SelectedSortOption?.Key ?? "FileName";
        s.SortAscending = SortAscending;
        _settingsService.SaveSettings(s);
    }

    /// <summary>
    /// Called with the view's selected items; non-Asset entries are dropped before the count and
    /// size are computed.
    /// </summary>
    public void UpdateSelection(System.Collections.IList selectedItems)
    {
        var list = selectedItems.OfType<Asset>().ToList();
        _selectedAssets = list;
        SelectedCount = list.Count;
        SelectedTotalSizeDisplay = FormatFileSize(list.Sum(a => a.FileSize));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedTotalSizeDisplay));
    }

    /// <summary>
    /// Uses binary units with one decimal place: 1,572,864 bytes gives "1.5 MB", 1,024 gives "1.0
    /// KB", and 1,023 stays "1023 B".
    /// </summary>
    private static string FormatFileSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
        >= 1_048_576     => $"{bytes / 1_048_576.0:F1} MB",
        >= 1_024         => $"{bytes / 1_024.0:F1} KB",
        _                => $"{bytes} B",
    };

    private void ApplySort()
    {
        // Returns without sorting when the default view is not a ListCollectionView.
        if (FilteredAssets is not ListCollectionView lcv) return;

        // Both sort mechanisms are cleared first, because a CustomSort set on a ListCollectionView
        // takes over from any SortDescriptions.
        lcv.CustomSort = null;
        lcv.SortDescriptions.Clear();

        if (SelectedSortOption?.Key == "Resolution")
        {
            lcv.CustomSort = new AssetResolutionComparer(SortAscending);
        }
        else if (SelectedSortOption is not null)
        {
            var direction = SortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            // Every key other than "Resolution" is used as a property path on Asset, so an
            // option's Key must name an Asset property.
            lcv.SortDescriptions.Add(new SortDescription(SelectedSortOption.Key, direction));
        }
    }

    /// <summary>
    /// Orders assets by Metadata width only, with no height tiebreak; an asset without metadata
    /// counts as int.MaxValue, so a 1920-wide asset comes before it when ascending and after it
    /// when descending.
    /// </summary>
    private sealed class AssetResolutionComparer(bool ascending) : System.Collections.IComparer
    {
        public int Compare(object? x, object? y)
        {
            var ax = (Asset)x!;
            var ay = (Asset)y!;

            long sx = ax.Metadata?.Width  ?? int.MaxValue;
            long sy = ay.Metadata?.Width  ?? int.MaxValue;
            int result = sx.CompareTo(sy);
            return ascending ? result : -result;
        }
    }

    [RelayCommand]
    private void ToggleSortDirection()
    {
        SortAscending = !SortAscending;
    }

    [RelayCommand]
    private async Task RescanAsync()
    {
        // Folders are scanned one after another, each on the thread pool, and the missing flags
        // are refreshed only after every scan has finished.
        var folders = await _watchFolderService.GetAllAsync();
        foreach (var folder in folders)
            await Task.Run(() => _scanner.ScanFolderAsync(folder));
        await RefreshMissingStatusAsync();
    }

    /// <summary>ファイルの存在チェックをバックグラウンドで行い、欠損ステータスを更新する。</summary>
    private async Task RefreshMissingStatusAsync()
    {
        // Snapshots the list so the background existence checks never enumerate the live
        // collection while UI-thread events change it.
        var snapshot = Assets.ToList();
        var missingMap = await Task.Run(() =>
        {
            var map = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case, so two assets whose paths differ only in letter case share one
            // entry.
            Parallel.ForEach(snapshot, a => map[a.FilePath] = !File.Exists(a.FilePath));
            return map;
        });

        // Runs after the await on the calling context, so the flags are set where bindings can
        // observe them; both present and missing results are written, which also clears stale
        // flags.
        foreach (var a in snapshot)
            if (missingMap.TryGetValue(a.FilePath, out var missing))
                a.IsFileMissing = missing;
    }

    [RelayCommand]
    private async Task RegenerateMissingAsync()
    {
        await _scanner.RegenerateMissingThumbnailsAsync(Assets);
    }

    [RelayCommand]
    private async Task RegenerateAllAsync()
    {
        // Clears every ThumbnailPath and then passes the full list to the same routine used for
        // missing thumbnails.
        foreach (var asset in Assets)
            asset.ThumbnailPath = null;
        await _scanner.RegenerateMissingThumbnailsAsync(Assets);
    }

    [RelayCommand]
    private void ToggleView() => IsGridView = !IsGridView;

    [RelayCommand]
    private void SetTypeFilter(AssetTypeEnum? type) => SelectedTypeFilter = type;

    [RelayCommand]
    private void OpenWithExternalApp(string executablePath)
    {
        // Uses the multi-selection when there is one, otherwise the single SelectedAsset,
        // otherwise nothing.
        var targets = _selectedAssets.Count > 0 ? _selectedAssets : SelectedAsset is not null ? [SelectedAsset] : [];
        foreach (var asset in targets)
        {
            // Files that no longer exist are skipped, and a launch failure for one file does not
            // stop the rest.
            if (!File.Exists(asset.FilePath)) continue;
            try
            {
                // スペースを含むパスに備えてクォートで囲む
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executablePath, $"\"{asset.FilePath}\"")
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // 権限不足・実行不可などの場合はログに残してスキップ
                _log.Warning($"外部アプリで開けません: {executablePath} 「{asset.FileName}」: {ex.Message}");
            }
        }
    }

    [RelayCommand]
    private void OpenTagEditor(Asset asset)
    {
        // 複数選択中はその素材群を、単体のときはその素材のみを対象にする
        IReadOnlyList<Asset> targets = _selectedAssets.Count > 1 ? _selectedAssets : [asset];
        TagEditRequested?.Invoke(this, targets);
    }

    [RelayCommand]
    private void OpenInExplorer(Asset asset)
    {
        if (!File.Exists(asset.FilePath)) return;
        // The /select switch opens Explorer with the file highlighted; nothing happens if the file
        // is gone.
        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{asset.FilePath}\"");
    }

    [RelayCommand]
    private async Task RepathAssetAsync(Asset asset)
    {
        // The dialog's first filter matches the asset's current extension, with a second option
        // that allows any file.
        var ext = System.IO.Path.GetExtension(asset.FilePath);
        var dialog = new OpenFileDialog
        {
            Title = "新しいファイルの場所を選択",
            FileName = asset.FileName,
            Filter = $"対象ファイル (*{ext})|*{ext}|すべてのファイル|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        await _scanner.UpdateAssetPathAsync(asset, dialog.FileName);
        _log.Info($"パス変更: 「{asset.FileName}」→ {dialog.FileName}");
    }

    [RelayCommand]
    private void CopyPath(Asset asset)
    {
        Clipboard.SetText(asset.FilePath);
    }

    [RelayCommand]
    private async Task DeleteSelectedAssetsAsync()
    {
        // With an empty selection, only a warning is logged and no dialog is shown.
        if (_selectedAssets.Count == 0) { _log.Warning("除去: 選択された素材がありません"); return; }

        var result = MessageBox.Show(
            string.Format(L("AB.Msg.RemoveConfirm", "選択した {0} 件の素材をリストから除去しますか？\n（ファイル自体は削除されません）"), _selectedAssets.Count),
            L("Msg.Confirm", "確認"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        // Iterates a snapshot, so the loop is unaffected if the selection changes during the
        // awaits; each removal reaches the list through OnAssetRemoved.
        var toRemove = _selectedAssets.ToList();
        _log.Info($"除去開始: {toRemove.Count} 件");
        foreach (var asset in toRemove)
        {
            await _scanner.RemoveAssetAsync(asset.FilePath);
        }
    }

    /// <summary>
    /// Exports use the selection when there is one, otherwise every asset currently visible, in
    /// displayed order.
    /// </summary>
    private List<Asset> GetExportTargets()
        => _selectedAssets.Count > 0
            ? _selectedAssets
            : FilteredAssets.Cast<Asset>().ToList();

    [RelayCommand]
    private async Task ExportSelectedToCsvAsync()
    {
        var targets = GetExportTargets();
        // An empty target set returns silently, before any dialog.
        if (targets.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Title = L("Dialog.CsvTitle", "CSV エクスポート"),
            Filter = L("Dialog.CsvFilter", "CSV ファイル|*.csv"),
            FileName = "assets.csv",
        };
        if (dialog.ShowDialog() != true) return;
        await _exportService.ExportToCsvAsync(targets, dialog.FileName);
        _log.Info($"CSV エクスポート完了: {targets.Count} 件 → {dialog.FileName}");
        MessageBox.Show(L("Msg.CsvDone", "CSV エクスポートが完了しました。"), L("Msg.Complete", "完了"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void CopySelectedPaths()
    {
        var targets = GetExportTargets();
        if (targets.Count == 0) return;
        _exportService.CopyPathsToClipboard(targets);
        _log.Info($"パスをクリップボードにコピー: {targets.Count} 件");
        MessageBox.Show(L("Msg.PathCopied", "パスをクリップボードにコピーしました。"), L("Msg.Complete", "完了"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportSelectedToJsonAsync()
    {
        var targets = GetExportTargets();
        if (targets.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Title = L("Dialog.JsonTitle", "JSON エクスポート"),
            Filter = L("Dialog.JsonFilter", "JSON ファイル|*.json"),
            FileName = "assets.json",
        };
        if (dialog.ShowDialog() != true) return;
        await _exportService.ExportToJsonAsync(targets, dialog.FileName);
        _log.Info($"JSON エクスポート完了: {targets.Count} 件 → {dialog.FileName}");
        MessageBox.Show(L("Msg.JsonDone", "JSON エクスポートが完了しました。"), L("Msg.Complete", "完了"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task CopySelectedFilesAsync()
    {
        var targets = GetExportTargets();
        if (targets.Count == 0) return;
        // Files are copied into the chosen folder; the completion count is the number of targets,
        // not a count returned by the copy.
        var dialog = new OpenFolderDialog { Title = L("Dialog.CopyFolderTitle", "コピー先フォルダを選択") };
        if (dialog.ShowDialog() != true) return;
        await _exportService.CopyFilesAsync(targets, dialog.FolderName);
        _log.Info($"ファイルコピー完了: {targets.Count} 件 → {dialog.FolderName}");
        MessageBox.Show(string.Format(L("AB.Msg.CopyFilesDone", "{0} 件のファイルをコピーしました。"), targets.Count), L("Msg.Complete", "完了"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ClearTagFilter()
    {
        // Only unchecks the tags; unlike ClearAllFilters it neither rebuilds _selectedTagIds nor
        // refreshes the view here.
        foreach (var tag in AvailableTags)
            tag.IsSelected = false;
    }

    [RelayCommand]
    private void ClearAllFilters()
    {
        // Resets dates, extension and tags but leaves search text, type filter and favourites as
        // they are; the final Refresh covers the tag set, which has no change hook.
        DateFrom = null;
        DateTo = null;
        SelectedExtension = "(すべて)";
        foreach (var tag in AvailableTags)
            tag.IsSelected = false;
        _selectedTagIds.Clear();
        FilteredAssets.Refresh();
    }

    /// <summary>
    /// Gathers the distinct lowercased extensions of assets matching the type filter, sorted, with
    /// extensionless names left out, and always puts the sentinel first.
    /// </summary>
    private void UpdateAvailableExtensions()
    {
        // 種別フィルタに合致する素材から拡張子を収集
        var exts = (SelectedTypeFilter.HasValue
                ? Assets.Where(a => a.AssetType == SelectedTypeFilter.Value)
                : Assets.AsEnumerable())
            .Select(a => System.IO.Path.GetExtension(a.FileName).ToLowerInvariant())
            .Where(e => !string.IsNullOrEmpty(e))
            .Distinct()
            .OrderBy(e => e);

        AvailableExtensions.Clear();
        AvailableExtensions.Add("(すべて)");
        foreach (var ext in exts) AvailableExtensions.Add(ext);
        // Resets the extension choice, since the previous one may not exist under the new type
        // filter.
        SelectedExtension = "(すべて)";
    }

    [RelayCommand]
    private async Task DeleteTagFromFilterAsync(SelectableTag item)
    {
        // After deleting the tag, the selected-tag set is rebuilt from the remaining items so the
        // deleted Id no longer narrows the filter.
        await _tagService.DeleteTagAsync(item.Tag.Id);
        AvailableTags.Remove(item);
        _selectedTagIds = AvailableTags.Where(t => t.IsSelected).Select(t => t.Tag.Id).ToHashSet();
        FilteredAssets.Refresh();
    }

    [RelayCommand]
    private async Task SetCopyrightBatchAsync()
    {
        // Falls back to SelectedAsset when nothing is multi-selected.
        var targets = _selectedAssets.Count > 0 ? _selectedAssets
            : SelectedAsset is not null ? new List<Asset> { SelectedAsset } : [];
        if (targets.Count == 0) return;

        // The dialog is prefilled only when one asset is edited; for several it opens empty with
        // credit unchecked.
        string? existingAuthor = targets.Count == 1 ? targets[0].Author : null;
        string? existingCopyright = targets.Count == 1 ? targets[0].Copyright : null;
        bool existingCreditRequired = targets.Count == 1 && targets[0].CreditRequired;
        var dlg = new CopyrightEditorDialog(targets.Count, existingAuthor, existingCopyright, existingCreditRequired)
        {
            Owner = Application.Current.MainWindow
        };
        if (dlg.ShowDialog() != true) return;

        // Blank or whitespace input is stored as null, so submitting an empty field clears that
        // value on every target.
        var author         = string.IsNullOrWhiteSpace(dlg.AuthorValue)    ? null : dlg.AuthorValue;
        var copyright      = string.IsNullOrWhiteSpace(dlg.CopyrightValue) ? null : dlg.CopyrightValue;
        var creditRequired = dlg.CreditRequiredValue;

        // 一括更新は個別 SaveChangesAsync をループせず 1 本の DbContext 内で済ませる
        await using var db = await _dbFactory.CreateDbContextAsync();
        foreach (var asset in targets)
        {
            asset.Author         = author;
            asset.Copyright      = copyright;
            asset.CreditRequired = creditRequired;
            // Attaches each asset alone (not its tags and their assets) and marks only these three
            // properties as modified, so the update writes only these three columns.
            db.Entry(asset).State = EntityState.Unchanged;
            db.Entry(asset).Property(a => a.Author).IsModified = true;
            db.Entry(asset).Property(a => a.Copyright).IsModified = true;
            db.Entry(asset).Property(a => a.CreditRequired).IsModified = true;
        }
        await db.SaveChangesAsync();

        // Detaching lets the same objects, still held in Assets, be attached to a later context
        // without a tracking conflict.
        foreach (var asset in targets)
            db.Entry(asset).State = EntityState.Detached;

        _log.Info($"著作権情報更新: {targets.Count} 件");
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync(Asset asset)
    {
        asset.IsFavorite = !asset.IsFavorite;
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.Entry(asset).State = EntityState.Unchanged;
        db.Entry(asset).Property(a => a.IsFavorite).IsModified = true;
        await db.SaveChangesAsync();
        db.Entry(asset).State = EntityState.Detached;

        // Only the favourites filter depends on this flag, so the view is refreshed only while
        // that filter is on.
        if (ShowFavoritesOnly) FilteredAssets.Refresh();
        _log.Info(asset.IsFavorite ? $"お気に入り追加: {asset.FileName}" : $"お気に入り解除: {asset.FileName}");
    }

    /// <summary>
    /// Only forwards to the scanner; the list itself is not changed here.
    /// </summary>
    public Task ImportFileAsync(string filePath) =>
        _scanner.AddAssetIfNewAsync(filePath);

    public async Task LoadAsync()
    {
        // Replaces the whole list, then rebuilds extensions and tags; the missing-file check and
        // thumbnail regeneration start without being awaited, so loading returns before they
        // finish.
        var assets = await _scanner.GetAllAssetsAsync();
        Assets.Clear();
        foreach (var a in assets) Assets.Add(a);
        UpdateAvailableExtensions();
        await ReloadTagsAsync();
        _ = CheckMissingAssetsOnStartupAsync();
        _ = _scanner.RegenerateMissingThumbnailsAsync(assets);
    }

    private async Task CheckMissingAssetsOnStartupAsync()
    {
        var snapshot = Assets.ToList();
        // File.Exists runs in parallel off the UI thread; the resulting set compares paths
        // case-sensitively.
        var missingPaths = await Task.Run(() =>
        {
            var bag = new ConcurrentBag<string>();
            Parallel.ForEach(snapshot, a =>
            {
                if (!File.Exists(a.FilePath)) bag.Add(a.FilePath);
            });
            return bag.ToHashSet();
        });

        // When nothing is missing, no flags change and no dialog is scheduled.
        if (missingPaths.Count == 0) return;

        var missingAssets = snapshot.Where(a => missingPaths.Contains(a.FilePath)).ToList();
        foreach (var a in missingAssets)
            a.IsFileMissing = true;

        // Joins any assets already queued by OnAssetFileMissing and restarts the shared timer.
        _pendingMissingAssets.AddRange(missingAssets);
        ScheduleMissingDialogTimer();
    }

    /// <summary>
    /// Restarts a 500 ms timer on every call, so reports arriving in a burst produce one dialog
    /// once the burst stops.
    /// </summary>
    private void ScheduleMissingDialogTimer()
    {
        if (_missingDialogTimer is null)
        {
            _missingDialogTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _missingDialogTimer.Tick += OnMissingDialogTimerTick;
        }
        _missingDialogTimer.Stop();
        _missingDialogTimer.Start();
    }

    public async Task ReloadTagsAsync()
    {
        // Selected tag Ids are captured before the list is rebuilt, so the tag selection survives
        // a reload.
        var selectedIds = AvailableTags.Where(t => t.IsSelected).Select(t => t.Tag.Id).ToHashSet();
        var tags = await _tagService.GetAllTagsAsync();
        AvailableTags.Clear();
        foreach (var t in tags)
        {
            // Each tag gets a callback that rebuilds the selected-Id set from all items and
            // refreshes the view.
            var item = new SelectableTag(t, _ =>
            {
                _selectedTagIds = AvailableTags.Where(x => x.IsSelected).Select(x => x.Tag.Id).ToHashSet();
                FilteredAssets.Refresh();
            });
            item.IsSelected = selectedIds.Contains(t.Id);
            AvailableTags.Add(item);
        }
        // Recomputed once after the loop, so the set matches the restored selection whatever the
        // callbacks did during the rebuild.
        _selectedTagIds = AvailableTags.Where(t => t.IsSelected).Select(t => t.Tag.Id).ToHashSet();
        FilteredAssets.Refresh();
    }

    /// <summary>
    /// Rejects an asset at the first unmet condition, checking search, type, favourites, tags, date
    /// range and then extension.
    /// </summary>
    private bool ApplyFilter(object obj)
    {
        if (obj is not Asset asset) return false;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            if (UseRegex)
            {
                try
                {
                    var opts = IsCaseSensitive
                        ? RegexOptions.None
                        : RegexOptions.IgnoreCase;
                    // The pattern is built again for each item; while the pattern cannot be
                    // parsed, every asset is hidden.
                    var rx = new Regex(SearchText, opts);
                    if (!rx.IsMatch(asset.FileName)
                        && (asset.Note is null || !rx.IsMatch(asset.Note)))
                        return false;
                }
                catch (RegexParseException)
                {
                    return false;
                }
            }
            else
            {
                var cmp = IsCaseSensitive
                    ? StringComparison.Ordinal
                    : StringComparison.OrdinalIgnoreCase;
                // Plain search matches a substring of the file name or the note; a null note
                // counts as no match.
                if (!asset.FileName.Contains(SearchText, cmp)
                    && !(asset.Note?.Contains(SearchText, cmp) ?? false))
                    return false;
            }
        }

        if (SelectedTypeFilter.HasValue && asset.AssetType != SelectedTypeFilter.Value) return false;
        if (ShowFavoritesOnly && !asset.IsFavorite) return false;

        // Tags combine with AND: with tags A and B selected, an asset tagged only A is hidden.
        if (_selectedTagIds.Count > 0 && !_selectedTagIds.All(id => asset.Tags.Any(t => t.Id == id))) return false;

        // Compares calendar days only, so both ends are inclusive and a file changed late on the
        // DateTo day still passes.
        if (DateFrom.HasValue && asset.ModifiedAt.Date < DateFrom.Value.Date) return false;
        if (DateTo.HasValue   && asset.ModifiedAt.Date > DateTo.Value.Date)   return false;

        // Both sides are lowercased, so ".PNG" files match a ".png" choice.
        if (!string.IsNullOrEmpty(SelectedExtension) && SelectedExtension != "(すべて)" &&
            Path.GetExtension(asset.FileName).ToLowerInvariant() != SelectedExtension)
            return false;

        return true;
    }

    private void OnAssetAdded(Asset asset)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Inserted at the front, though the view's active sort still decides where it appears.
            Assets.Insert(0, asset);
        });
    }

    private void OnAssetFileMissing(string filePath)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Matches the path exactly, and an asset that is already flagged is not queued a
            // second time.
            var asset = Assets.FirstOrDefault(a => a.FilePath == filePath);
            if (asset is null || asset.IsFileMissing) return;
            asset.IsFileMissing = true;
            _log.Warning($"ファイル欠損: {asset.FileName} — リスト上で背景が赤く表示されます");
            _pendingMissingAssets.Add(asset);
            ScheduleMissingDialogTimer();
        });
    }

    private async void OnMissingDialogTimerTick(object? sender, EventArgs e)
    {
        // The batch is copied and cleared before the modal dialog is awaited, so files reported
        // while it is open start a new batch.
        _missingDialogTimer!.Stop();
        var assets = _pendingMissingAssets.ToList();
        _pendingMissingAssets.Clear();
        await ShowMissingFilesDialogAsync(assets);
    }

    private async Task ShowMissingFilesDialogAsync(List<Asset> missingAssets)
    {
        var dialog = new MissingFilesDialog(missingAssets)
        {
            Owner = Application.Current.MainWindow,
        };
        // Modal; the chosen action below is applied after it closes.
        dialog.ShowDialog();

        switch (dialog.Result)
        {
            case MissingFilesDialog.ResultEnum.Remove:
                // Removes every asset in the batch; the list updates through OnAssetRemoved.
                foreach (var asset in missingAssets)
                    await _scanner.RemoveAssetAsync(asset.FilePath);
                break;

            case MissingFilesDialog.ResultEnum.Repath:
                // Only the first asset of the batch gets the new path; the others stay flagged as
                // missing.
                if (dialog.NewPath is not null)
                    await _scanner.UpdateAssetPathAsync(missingAssets[0], dialog.NewPath);
                break;

            case MissingFilesDialog.ResultEnum.AutoRelink:
                if (dialog.SearchFolder is not null)
                {
                    // The message reports how many of the batch were relinked out of the batch
                    // size.
                    int relinkCount = await _scanner.RelinkMissingByHashAsync(missingAssets, dialog.SearchFolder);
                    MessageBox.Show(
                        string.Format(L("AB.Msg.RelinkDone", "{0} / {1} 件のファイルを再紐付けしました。"), relinkCount, missingAssets.Count),
                        L("AB.Msg.RelinkTitle", "ハッシュ検索完了"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                break;
        }
    }

    private void OnAssetRemoved(string filePath)
    {
        // Invoke, unlike the other handlers, blocks the raising thread until the item is removed;
        // the path match here ignores case.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var item = Assets.FirstOrDefault(a => string.Equals(a.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                Assets.Remove(item);
                _log.Info($"除去完了: {item.FileName}");
            }
        });
    }

    private void OnAssetParentSet(Guid assetId, Guid? parentId)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Assets that are not in the list are ignored.
            var asset = Assets.FirstOrDefault(a => a.Id == assetId);
            if (asset is not null) asset.ParentAssetId = parentId;
        });
    }
}
