using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;
using MaterialManager.Services;
using Microsoft.EntityFrameworkCore;

namespace MaterialManager.ViewModels;

public partial class PreviewViewModel : ViewModelBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ProjectService _projectService;
    private readonly VolumeAdjustService _volumeService;
    private readonly AssetScannerService _scanner;
    private readonly MediaMetadataService _metadataService;

    /// <summary>
    /// Polls the player position every 500 ms into SeekPosition. Every play path starts it, and
    /// pause, stop, media end and asset change stop it.
    /// </summary>
    private readonly DispatcherTimer _positionTimer;

    [ObservableProperty] private Asset? _asset;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private double _volume = 0.5;
    [ObservableProperty] private TimeSpan _seekPosition;
    [ObservableProperty] private TimeSpan _duration;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string _author = string.Empty;
    [ObservableProperty] private string _copyright = string.Empty;
    [ObservableProperty] private bool _creditRequired;
    [ObservableProperty] private float _volumeGainDb;
    [ObservableProperty] private string _volumeAdjustStatus = string.Empty;
    [ObservableProperty] private double _zoomLevel = 1.0;
    [ObservableProperty] private bool _isLooping;

    [ObservableProperty] private FontFamily? _fontPreviewFamily;
    /// <summary>
    /// Filled by LoadUsedInProjectsAsync. A collection change does not raise HasNoUsedProject, so
    /// the loader raises it by hand.
    /// </summary>
    public ObservableCollection<Project> UsedInProjects { get; } = new();

    /// <summary>
    /// Play waits for OnMediaOpened, because nothing can play until the new source has opened.
    /// ShowPreviewAndPlay sets this flag and ShowPreview clears it.
    /// </summary>
    private bool _playOnLoad;

    public PreviewViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        ProjectService projectService,
        VolumeAdjustService volumeService,
        AssetScannerService scanner,
        MediaMetadataService metadataService)
    {
        _dbFactory = dbFactory;
        _projectService = projectService;
        _volumeService = volumeService;
        _scanner = scanner;
        _metadataService = metadataService;

        _positionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _positionTimer.Tick += OnPositionTick;
    }

    public void ShowPreview(Asset asset)
    {
        _playOnLoad = false;
        Asset = asset;
    }

    public void ShowPreviewAndPlay(Asset asset)
    {
        _playOnLoad = true;
        // Assigning the same instance raises no OnAssetChanged, because the generated setter
        // ignores equal values, so the media is rewound and played here. A different asset goes
        // through the setter and starts playing in OnMediaOpened.
        if (Asset == asset && asset != null)
        {
            SeekTo?.Invoke(TimeSpan.Zero);
            RequestPlay?.Invoke();
            IsPlaying = true;
            _positionTimer.Start();
        }
        else
        {
            Asset = asset;
        }
    }

    partial void OnAssetChanged(Asset? value)
    {
        // Stops the old media before MediaSource changes below.
        StopMedia();
        Note = value?.Note ?? string.Empty;
        Author = value?.Author ?? string.Empty;
        Copyright = value?.Copyright ?? string.Empty;
        CreditRequired = value?.CreditRequired ?? false;
        VolumeGainDb = 0f;
        VolumeAdjustStatus = string.Empty;
        ZoomLevel = 1.0;
        // These computed properties read Asset but are not observable fields, so each one is
        // raised by hand after the asset changes.
        OnPropertyChanged(nameof(IsImageAsset));
        OnPropertyChanged(nameof(IsVideoAsset));
        OnPropertyChanged(nameof(IsAudioAsset));
        OnPropertyChanged(nameof(IsFontAsset));
        OnPropertyChanged(nameof(IsAudioOrVideoAsset));
        // A font family is loaded only for font assets. Other types clear it to null.
        FontPreviewFamily = value?.AssetType == AssetTypeEnum.Font
            ? LoadFontFamily(value.FilePath)
            : null;
        OnPropertyChanged(nameof(HasAsset));
        OnPropertyChanged(nameof(MediaSource));
        OnPropertyChanged(nameof(FileSizeDisplay));
        OnPropertyChanged(nameof(ImageResolution));
        OnPropertyChanged(nameof(AudioInfo));
        OnPropertyChanged(nameof(SampleRateDisplay));
        OnPropertyChanged(nameof(ChannelsDisplay));
        SeekPosition = TimeSpan.Zero;
        Duration = TimeSpan.Zero;
        // These tasks are started without being awaited, so the setter returns at once.
        _ = LoadUsedInProjectsAsync(value);
        if (value != null)
        {
            // Despite its name, this call replaces UsageCount with the count of usage rows rather
            // than adding one.
            _ = IncrementUsageCountAsync(value);
            if (value.Metadata == null)
                _ = ExtractAndApplyMetadataAsync(value);
        }
    }

    partial void OnVolumeChanged(double value)
    {
        OnPropertyChanged(nameof(PreviewVolume));
    }

    partial void OnSeekPositionChanged(TimeSpan value)
    {
        OnPropertyChanged(nameof(PlaybackRatio));
    }

    partial void OnVolumeGainDbChanged(float value)
    {
        OnPropertyChanged(nameof(VolumeGainDbDisplay));
        OnPropertyChanged(nameof(PreviewVolume));
    }

    partial void OnZoomLevelChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomPercent));
    }

    private async Task ExtractAndApplyMetadataAsync(Asset asset)
    {
        // A null result leaves the asset unchanged.
        var metadata = await _metadataService.ExtractAsync(asset);
        if (metadata == null) return;

        // Persist to DB
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Inserts only when no metadata row exists for this asset. This avoids a second row
            // when an asset whose Metadata was not loaded is previewed again.
            if (!await db.AssetMetadataSet.AnyAsync(m => m.AssetId == asset.Id))
            {
                db.AssetMetadataSet.Add(metadata);
                await db.SaveChangesAsync();
            }
        }
        catch { }

        // Apply to in-memory asset on UI thread
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // This runs even when the database step threw, because that catch swallows the error,
            // so the extracted values still show in memory.
            asset.Metadata = metadata;
            OnPropertyChanged(nameof(Asset)); // Asset.Metadata.* bindings (duration, codec, fps)
            OnPropertyChanged(nameof(ImageResolution));
            OnPropertyChanged(nameof(AudioInfo));
            OnPropertyChanged(nameof(SampleRateDisplay));
            OnPropertyChanged(nameof(ChannelsDisplay));
        });
    }

    private async Task IncrementUsageCountAsync(Asset asset)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // If the row no longer exists, nothing is counted or saved.
        var dbAsset = await db.Assets.FindAsync(asset.Id);
        if (dbAsset != null)
        {
            dbAsset.UsageCount = await db.AssetUsages
                .CountAsync(u => u.AssetId == asset.Id);
            await db.SaveChangesAsync();
        }
    }

    private async Task LoadUsedInProjectsAsync(Asset? asset)
    {
        // Clears the list before the await so the previous asset's projects disappear at once.
        UsedInProjects.Clear();
        if (asset == null)
        {
            OnPropertyChanged(nameof(HasNoUsedProject));
            return;
        }
        var projects = await _projectService.GetProjectsByAssetAsync(asset.Id);
        if (Asset != asset) return; // another asset was shown meanwhile: its own load fills the list
        foreach (var p in projects)
            UsedInProjects.Add(p);
        OnPropertyChanged(nameof(HasNoUsedProject));
    }

    [RelayCommand]
    private void CopyPath()
    {
        // With no asset, or no path, the clipboard is left alone.
        var path = Asset?.FilePath;
        if (path != null)
            System.Windows.Clipboard.SetText(path);
    }

    // Playback commands
    [RelayCommand]
    private void Play()
    {
        // Without an attached view the delegate is null, but IsPlaying and the timer still change.
        RequestPlay?.Invoke();
        IsPlaying = true;
        _positionTimer.Start();
    }

    [RelayCommand]
    private void Pause()
    {
        RequestPause?.Invoke();
        IsPlaying = false;
        _positionTimer.Stop();
    }

    [RelayCommand]
    private void Stop()
    {
        StopMedia();
    }

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        if (Asset is null) return;
        Asset.Note = Note;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Attaching as Unchanged and flagging only Note makes the UPDATE write that single column.
        // Detaching afterwards lets the next save attach the same instance to a new context.
        db.Entry(Asset).State = EntityState.Unchanged;
        db.Entry(Asset).Property(a => a.Note).IsModified = true;
        await db.SaveChangesAsync();
        db.Entry(Asset).State = EntityState.Detached;
    }

    [RelayCommand]
    private async Task SaveCopyrightAsync()
    {
        if (Asset is null) return;
        // Blank or whitespace input is stored as null, not as an empty string.
        Asset.Author = string.IsNullOrWhiteSpace(Author) ? null : Author;
        Asset.Copyright = string.IsNullOrWhiteSpace(Copyright) ? null : Copyright;
        Asset.CreditRequired = CreditRequired;
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.Entry(Asset).State = EntityState.Unchanged;
        db.Entry(Asset).Property(a => a.Author).IsModified = true;
        db.Entry(Asset).Property(a => a.Copyright).IsModified = true;
        db.Entry(Asset).Property(a => a.CreditRequired).IsModified = true;
        await db.SaveChangesAsync();
        db.Entry(Asset).State = EntityState.Detached;
    }

    [RelayCommand]
    private async Task NormalizeVolumeAsync()
    {
        // Normalization only works out a gain for audio. Nothing is written to disk until
        // ApplyVolumeAsync runs.
        if (Asset is null || !IsAudioAsset) return;
        VolumeAdjustStatus = "ゲイン計算中...";
        try
        {
            VolumeGainDb = await _volumeService.ComputeNormalizeGainDbAsync(Asset.FilePath);
            VolumeAdjustStatus = string.Empty;
        }
        catch (Exception ex)
        {
            VolumeAdjustStatus = "エラー: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ApplyVolumeAsync()
    {
        if (Asset is null) return;
        // A gain of exactly 0 dB would produce an identical file, so it only sets a status
        // message.
        if (VolumeGainDb == 0f) { VolumeAdjustStatus = "ゲインが 0 dB のため処理をスキップしました"; return; }
        VolumeAdjustStatus = "処理中...";
        try
        {
            string? outputPath = null;
            // Images and fonts match neither branch, so outputPath stays null and they are
            // reported as an output failure.
            if (IsAudioAsset)
            {
                outputPath = await _volumeService.AdjustAudioVolumeAsync(Asset.FilePath, VolumeGainDb);
            }
            else if (IsVideoAsset)
            {
                // Only the video path checks for FFmpeg first.
                if (!_volumeService.IsFfmpegAvailable())
                {
                    VolumeAdjustStatus = "FFmpeg が見つかりません（PATH に追加してください）";
                    return;
                }
                outputPath = await _volumeService.AdjustVideoVolumeAsync(Asset.FilePath, VolumeGainDb);
            }

            if (outputPath is null)
            {
                VolumeAdjustStatus = "ファイル出力に失敗しました";
                return;
            }

            // The new file is registered as a child of the current asset, with the gain applied. A
            // null child means the file was written but not registered.
            var child = await _scanner.AddChildAssetAsync(outputPath, Asset.Id, VolumeGainDb);
            VolumeAdjustStatus = child != null ? "子素材として登録しました" : "ファイル保存済み（登録スキップ）";
        }
        catch (Exception ex)
        {
            VolumeAdjustStatus = "エラー: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ZoomIn() => ZoomLevel = Math.Min(ZoomLevel + 0.25, 4.0);

    [RelayCommand]
    private void ZoomOut() => ZoomLevel = Math.Max(ZoomLevel - 0.25, 0.25);

    [RelayCommand]
    private void ResetZoom() => ZoomLevel = 1.0;

    [RelayCommand]
    private void ToggleLoop() => IsLooping = !IsLooping;

    public void OnMediaOpened()
    {
        // With no GetDuration delegate, Duration is zero and PlaybackRatio stays 0.
        Duration = GetDuration?.Invoke() ?? TimeSpan.Zero;
        if (_playOnLoad)
        {
            RequestPlay?.Invoke();
            IsPlaying = true;
            _positionTimer.Start();
        }
    }

    public void OnMediaEnded()
    {
        // Rewinds the displayed position to zero. IsLooping is not read here.
        IsPlaying = false;
        _positionTimer.Stop();
        SeekPosition = TimeSpan.Zero;
    }

    private void StopMedia()
    {
        RequestStop?.Invoke();
        IsPlaying = false;
        _positionTimer.Stop();
        SeekPosition = TimeSpan.Zero;
    }

    // Public setters used by the view's code-behind to request actions
    public Action? RequestPlay { get; set; }
    public Action? RequestPause { get; set; }
    public Action? RequestStop { get; set; }
    public Func<TimeSpan>? GetPosition { get; set; }
    public Func<TimeSpan>? GetDuration { get; set; }
    public Action<TimeSpan>? SeekTo { get; set; }
    /// <summary>
    /// SeekPosition is not updated here. The next timer tick picks up the new position, but only
    /// while the timer runs.
    /// </summary>
    public void RequestSeek(TimeSpan position) => SeekTo?.Invoke(position);

    private void OnPositionTick(object? sender, EventArgs e)
    {
        // With no delegate attached, SeekPosition keeps its last value.
        if (GetPosition != null)
            SeekPosition = GetPosition();
    }

    public bool IsImageAsset => Asset?.AssetType == AssetTypeEnum.Image;
    public bool IsVideoAsset => Asset?.AssetType == AssetTypeEnum.Video;
    public bool IsAudioAsset => Asset?.AssetType == AssetTypeEnum.Audio;
    public bool IsFontAsset => Asset?.AssetType == AssetTypeEnum.Font;
    public bool IsAudioOrVideoAsset => IsAudioAsset || IsVideoAsset;
    public bool HasAsset => Asset != null;
    /// <summary>
    /// Truncates toward zero. For example, 1.25 gives 125.
    /// </summary>
    public int ZoomPercent => (int)(ZoomLevel * 100);
    public string FileSizeDisplay => Asset != null ? FormatFileSize(Asset.FileSize) : "—";

    /// <summary>
    /// F0 rounds to whole decibels. For example, 3.6 shows "+4 dB", -2.2 shows "-2 dB", and zero
    /// shows "+0 dB".
    /// </summary>
    public string VolumeGainDbDisplay =>
        VolumeGainDb >= 0f ? $"+{VolumeGainDb:F0} dB" : $"{VolumeGainDb:F0} dB";

    /// <summary>
    /// Converts decibels to an amplitude factor of 10^(dB/20) and clamps the result to the 0–1
    /// range. For example, volume 0.5 with +6 dB gives about 0.998, while +10 dB gives 1.58, which
    /// is clamped to 1.0.
    /// </summary>
    public double PreviewVolume =>
        Math.Clamp(Volume * Math.Pow(10, VolumeGainDb / 20.0), 0.0, 1.0);

    public string ImageResolution
    {
        get
        {
            var m = Asset?.Metadata;
            // A resolution is shown only when both dimensions are known.
            if (m?.Width != null && m?.Height != null)
                return $"{m.Width} × {m.Height}";
            return string.Empty;
        }
    }

    public bool HasNoUsedProject => UsedInProjects.Count == 0;

    /// <summary>
    /// For example, 30 s into a 120 s clip gives 0.25. A zero duration returns 0 instead of
    /// dividing by zero.
    /// </summary>
    public double PlaybackRatio =>
        Duration.TotalSeconds > 0 ? SeekPosition.TotalSeconds / Duration.TotalSeconds : 0;

    public string AudioInfo
    {
        get
        {
            var m = Asset?.Metadata;
            if (m == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>();
            // G3 keeps three significant digits, so 44100 shows 44.1 kHz and 48000 shows 48 kHz.
            // One and two channels get names, and any other count shows as "Nch".
            if (m.SampleRate != null) parts.Add($"{m.SampleRate / 1000.0:G3} kHz");
            if (m.Channels != null) parts.Add(m.Channels switch { 2 => "ステレオ", 1 => "モノラル", _ => $"{m.Channels}ch" });
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Uses the same format as AudioInfo but shows a dash when the value is missing.
    /// </summary>
    public string SampleRateDisplay =>
        Asset?.Metadata?.SampleRate is int sr ? $"{sr / 1000.0:G3} kHz" : "—";

    public string ChannelsDisplay =>
        Asset?.Metadata?.Channels is int ch
            ? ch switch { 2 => "ステレオ", 1 => "モノラル", _ => $"{ch}ch" }
            : "—";

    /// <summary>
    /// Only audio and video get a URI. FilePath must be absolute, because the Uri constructor
    /// rejects relative strings.
    /// </summary>
    public Uri? MediaSource =>
        Asset != null && (Asset.AssetType == AssetTypeEnum.Video || Asset.AssetType == AssetTypeEnum.Audio)
            ? new Uri(Asset.FilePath)
            : null;

    static private FontFamily? LoadFontFamily(string filePath)
    {
        try
        {
            // Builds a file URI for the containing directory, with forward slashes and a trailing
            // slash so the file name resolves inside it. The first family found is returned, null
            // if there is none, and any exception also gives null.
            var dir = System.IO.Path.GetDirectoryName(filePath)!;
            var file = System.IO.Path.GetFileName(filePath);
            var baseUri = new Uri("file:///" + dir.Replace('\\', '/') + "/");
            return Fonts.GetFontFamilies(baseUri, file).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Uses binary thresholds with one decimal. For example, 1536 bytes shows "1.5 KB", while 1023
    /// bytes stays "1023 B".
    /// </summary>
    static private string FormatFileSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
        >= 1024L * 1024       => $"{bytes / (1024.0 * 1024):F1} MB",
        >= 1024L              => $"{bytes / 1024.0:F1} KB",
        _                     => $"{bytes} B"
    };
}
