/*
 * Holds the child panes and connects the asset browser's preview requests to the preview pane. It
 * also turns the scanner's start, progress and completion events into overlay state. Each scanner
 * event is dispatched to the UI thread before it touches bound properties. IsOverlayVisible and
 * OverlayStatusText are computed, so the partial change hooks raise their notifications by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialManager.Services;

namespace MaterialManager.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly AssetScannerService _scanner;
    private readonly LogService _log;

    public FolderTreeViewModel FolderTree { get; }
    public AssetBrowserViewModel AssetBrowser { get; }
    public PreviewViewModel Preview { get; }
    public ProjectViewModel Project { get; }
    public CollectionViewModel Collection { get; }
    public LogViewModel Log { get; }

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isScanning;

    // 何らかのオーバーレイ (読込中・スキャン中) が表示されているか
    public bool IsOverlayVisible => IsLoading || IsScanning;

    [ObservableProperty] private string _scanStatusText = string.Empty;

    /// <summary>
    /// After a scan completes, IsScanning is false, so the completion message kept in
    /// ScanStatusText does not appear in the overlay.
    /// </summary>
    public string OverlayStatusText => IsScanning ? ScanStatusText : string.Empty;

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsOverlayVisible));
    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOverlayVisible));
        OnPropertyChanged(nameof(OverlayStatusText));
    }
    partial void OnScanStatusTextChanged(string value) => OnPropertyChanged(nameof(OverlayStatusText));

    public MainViewModel(
        FolderTreeViewModel folderTree,
        AssetBrowserViewModel assetBrowser,
        PreviewViewModel preview,
        ProjectViewModel project,
        CollectionViewModel collection,
        LogViewModel log,
        AssetScannerService scanner,
        LogService logService)
    {
        FolderTree = folderTree;
        AssetBrowser = assetBrowser;
        Preview = preview;
        Project = project;
        Collection = collection;
        Log = log;
        _scanner = scanner;
        _log = logService;

        // One callback shows the asset and plays it; the other only shows it.
        AssetBrowser.RequestPreview = asset => Preview.ShowPreviewAndPlay(asset);
        AssetBrowser.RequestPreviewOnly = asset => Preview.ShowPreview(asset);

        // スキャンイベント購読
        _scanner.ScanStarted += OnScanStarted;
        _scanner.ScanProgress += OnScanProgress;
        _scanner.ScanCompleted += OnScanCompleted;
    }

    private void OnScanStarted()
    {
        // BeginInvoke queues the update without waiting, so the thread that raised the event is
        // not blocked. Scans run on Task.Run, so these events can arrive from outside the UI
        // thread.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            IsScanning = true;
            ScanStatusText = "スキャン中...";
            _log.Info("スキャン開始");
        });
    }

    private void OnScanProgress(int current, int total)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Progress sets IsScanning again, so the overlay still appears if progress arrives
            // without a start event before it.
            IsScanning = true;
            ScanStatusText = $"スキャン中: {current} / {total} 件";
        });
    }

    private void OnScanCompleted(int addedCount)
    {
        // For example, when addedCount is 5, the text "5 件追加" is logged and then cleared after a
        // 3000 ms delay. A result of 0 clears the text at once.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            IsScanning = false;
            if (addedCount > 0)
            {
                ScanStatusText = $"スキャン完了: {addedCount} 件追加";
                _log.Info($"スキャン完了: {addedCount} 件追加");
                await Task.Delay(3000);
                ScanStatusText = string.Empty;
            }
            else
            {
                _log.Info("スキャン完了: 新規素材なし");
                ScanStatusText = string.Empty;
            }
        });
    }
}
