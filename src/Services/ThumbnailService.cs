/*
 * Creates JPEG thumbnails that fit within 160x120 for image and video assets. They are cached
 * under the application data folder as one file per asset Id. GenerateAsync returns an existing
 * cache file at once; otherwise it routes by asset type to a generator. Each generator waits on a
 * shared semaphore, does its WPF work on its own STA background thread and hands the result back
 * through a TaskCompletionSource.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MaterialManager.Models;

namespace MaterialManager.Services;

public class ThumbnailService
{
    private const int ThumbWidth = 160;
    private const int ThumbHeight = 120;
    private readonly string _cacheDir;
    private readonly SemaphoreSlim _throttle;

    public ThumbnailService(SettingsService settingsService)
    {
        var maxConcurrency = settingsService.LoadSettings().MaxConcurrency;
        // MaxConcurrency must be at least 1, because SemaphoreSlim rejects a maximum count of zero
        // or less and construction would throw.
        _throttle = new(maxConcurrency, maxConcurrency);
        _cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MaterialManager", "thumbnails");
        Directory.CreateDirectory(_cacheDir);
    }

    public async Task<string?> GenerateAsync(Asset asset)
    {
        var cachePath = Path.Combine(_cacheDir, $"{asset.Id}.jpg");
        if (File.Exists(cachePath)) return cachePath;

        try
        {
            // Types other than image and video yield null. Any exception from a generator,
            // including decode or playback errors passed back through the task, is swallowed and
            // also yields null.
            return asset.AssetType switch
            {
                AssetTypeEnum.Image => await GenerateImageThumbnailAsync(asset.FilePath, cachePath),
                AssetTypeEnum.Video => await GenerateVideoThumbnailAsync(asset.FilePath, cachePath),
                _ => null
            };
        }
        catch { return null; }
    }

    public string? GetCachedPath(Guid assetId)
    {
        var path = Path.Combine(_cacheDir, $"{assetId}.jpg");
        return File.Exists(path) ? path : null;
    }

    private async Task<string?> GenerateImageThumbnailAsync(string filePath, string outPath)
    {
        // The slot is taken before the thread starts and is given back in the thread's finally
        // block, after success or failure.
        await _throttle.WaitAsync();
        var tcs = new TaskCompletionSource<string?>();
        var thread = new Thread(() =>
        {
            try
            {
                // OnLoad reads the whole image during creation, so the source file is not kept
                // open afterwards. Only the first frame is used.
                var decoder = BitmapDecoder.Create(
                    new Uri(filePath, UriKind.Absolute),
                    BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);
                var bitmap = ResizeBitmap(decoder.Frames[0], ThumbWidth, ThumbHeight);
                SaveAsJpeg(bitmap, outPath);
                tcs.SetResult(outPath);
            }
            catch (Exception ex) { tcs.SetException(ex); }
            finally { _throttle.Release(); }
        });
        // WPF imaging and media objects need an STA thread. Making it a background thread keeps it
        // from holding the process open at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return await tcs.Task;
    }

    private async Task<string?> GenerateVideoThumbnailAsync(string filePath, string outPath)
    {
        await _throttle.WaitAsync();
        var tcs = new TaskCompletionSource<string?>();
        var thread = new Thread(() =>
        {
            MediaPlayer? player = null;
            try
            {
                player = new MediaPlayer();
                player.Open(new Uri(filePath, UriKind.Absolute));
                // Scrubbing lets the paused player render the frame at the new position. Play
                // followed by Pause starts loading without playback, and volume is zero as well.
                player.ScrubbingEnabled = true;
                player.Volume = 0;
                player.Play();
                player.Pause();
                player.Position = TimeSpan.FromSeconds(1);
                // Wait 500 ms while running this thread's dispatcher, which delivers the player's open and seek
                var frame = new DispatcherFrame();
                new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal,
                    (s, _) => { ((DispatcherTimer)s!).Stop(); frame.Continue = false; }, Dispatcher.CurrentDispatcher);
                Dispatcher.PushFrame(frame);

                // A width of zero or less means no video frame was ready after the wait, as with
                // an audio-only file or a slow open. Null is returned, and the finally block still
                // closes the player and frees the slot.
                if (player.NaturalVideoWidth <= 0) { tcs.SetResult(null); return; }

                // The frame is drawn at its natural size inside a brush, which then scales it into
                // the whole 160x120 rectangle; ResizeBitmap's aspect-preserving fit is not used
                // here.
                var drawing = new DrawingBrush(new VideoDrawing
                {
                    Player = player,
                    Rect = new System.Windows.Rect(0, 0, player.NaturalVideoWidth, player.NaturalVideoHeight)
                });
                var rtb = new RenderTargetBitmap(ThumbWidth, ThumbHeight, 96, 96, PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (var ctx = dv.RenderOpen())
                    ctx.DrawRectangle(drawing, null, new System.Windows.Rect(0, 0, ThumbWidth, ThumbHeight));
                rtb.Render(dv);
                rtb.Freeze();
                SaveAsJpeg(rtb, outPath);
                tcs.SetResult(outPath);
            }
            catch (Exception ex) { tcs.SetException(ex); }
            finally
            {
                player?.Close();
                _throttle.Release();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return await tcs.Task;
    }

    private static BitmapSource ResizeBitmap(BitmapSource source, int width, int height)
    {
        // The smaller ratio makes the whole image fit with its aspect kept. For 1920x1080 the
        // ratios are 0.083 and 0.111, so the thumbnail is 160x90. Smaller sources are enlarged:
        // 80x60 becomes 160x120.
        var scaleX = (double)width / source.PixelWidth;
        var scaleY = (double)height / source.PixelHeight;
        var scale = Math.Min(scaleX, scaleY);
        var transform = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        transform.Freeze();
        return transform;
    }

    private static void SaveAsJpeg(BitmapSource bitmap, string path)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.OpenWrite(path);
        encoder.Save(stream);
    }
}
