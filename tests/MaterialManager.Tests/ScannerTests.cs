/*
 * Tests for the asset scanner that seed library rows straight through the test database, so no
 * scan, thumbnail or metadata work runs. They then drive the scanner and read the rows back. One
 * test checks that a removed path stays out of the library, even for a newly built scanner. The
 * other checks that a library already holding 50 rows takes no new file.
 */
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;
using MaterialManager.Services;
using Microsoft.EntityFrameworkCore;

namespace MaterialManager.Tests;

/// <summary>Library rows written straight into the DB, so no scan, thumbnail or metadata work runs.</summary>
internal static class AssetRows
{
    public static async Task<Asset> AddRowAsync(this TestServices t, string path, string? hash = null, DateTime? registeredAt = null)
    {
        var asset = new Asset { FilePath = path, FileName = Path.GetFileName(path), AssetType = AssetTypeEnum.Audio, FileHash = hash };
        // Only a given time overrides the value the Asset starts with.
        if (registeredAt is { } at) asset.RegisteredAt = at;
        // Each helper opens and disposes its own context, so rows are saved before the next call
        // reads them.
        await using var db = t.CreateDb();
        db.Assets.Add(asset);
        await db.SaveChangesAsync();
        return asset;
    }

    public static async Task<List<Asset>> RowsAsync(this TestServices t)
    {
        await using var db = t.CreateDb();
        return await db.Assets.AsNoTracking().ToListAsync();
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Polls every 100 ms for up to 15 seconds and returns quietly on timeout, so callers must
        // still assert the condition.
        for (var end = DateTime.UtcNow.AddSeconds(15); !await condition() && DateTime.UtcNow < end;)
            await Task.Delay(100);
    }
}

public class ScannerTests
{
    [Fact]
    public async Task RemovedAssetStaysExcluded_AlsoForANewScanner()
    {
        using var t = new TestServices();
        var path = t.WriteWav("music/a.wav", 1);
        await t.AddRowAsync(path);
        var scanner = t.Get<AssetScannerService>();

        await scanner.RemoveAssetAsync(path);

        Assert.Empty(await t.RowsAsync());
        Assert.Contains(path, t.Get<SettingsService>().LoadSettings().ExcludedFilePaths);
        await scanner.AddAssetIfNewAsync(path);
        // A scanner built afresh from the same services shows the exclusion comes from saved
        // settings, not from the first instance's memory.
        var rebuilt = new AssetScannerService(t.Get<IDbContextFactory<AppDbContext>>(),
            t.Get<ThumbnailService>(), t.Get<MediaMetadataService>(), t.Get<SettingsService>());
        await rebuilt.AddAssetIfNewAsync(path);
        await rebuilt.ScanFolderAsync(new WatchFolder { Path = Path.GetDirectoryName(path)! });
        Assert.Empty(await t.RowsAsync());
    }

    [Fact]
    public async Task TrialLimit_FullLibraryTakesNoNewFile()
    {
        using var t = new TestServices();
        await using (var db = t.CreateDb())
        {
            // These rows point at files never written to disk.
            for (int i = 0; i < 50; i++)
                db.Assets.Add(new Asset { FilePath = Path.Combine(t.Folder, "old", $"{i}.wav"), FileName = $"{i}.wav", AssetType = AssetTypeEnum.Audio });
            await db.SaveChangesAsync();
        }
        var path = t.WriteWav("new/n.wav", 1);
        var scanner = t.Get<AssetScannerService>();
        int? reported = null;
        scanner.ScanCompleted += n => reported = n;

        await scanner.ScanFolderAsync(new WatchFolder { Path = Path.GetDirectoryName(path)! });
        await scanner.AddAssetIfNewAsync(path);

        // The handler captures the count the scan reports, and 0 means the scan added nothing.
        Assert.Equal(0, reported);
        Assert.Equal(50, (await t.RowsAsync()).Count);
    }
}
