/*
 * Registers media files from disk as Asset rows in the database and reports each change through
 * events. A folder scan lists files, keeps the extensions in the type table, and skips paths
 * already stored or excluded. It caps additions by TrialAssetLimit and saves in batches. Each new
 * asset then gets background work for its thumbnail, file hash and metadata, each using its own
 * context from the factory. Removing one asset records its path as excluded both in memory and in
 * saved settings, so scans and single adds skip it afterwards. Relinking matches missing assets to
 * files by content hash and applies each match through UpdateAssetPathAsync.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;

namespace MaterialManager.Services;

public class AssetScannerService
{
    /// <summary>
    /// Raised once the row is saved, before background thumbnail, hash and metadata work has
    /// finished, so subscribers may receive an asset whose ThumbnailPath, FileHash or Metadata is
    /// still null.
    /// </summary>
    public event Action<Asset>? AssetAdded;
    public event Action<string>? AssetRemoved;
    public event Action<string>? AssetFileMissing;
    /// <summary>
    /// Raised only by AddChildAssetAsync, when an already stored asset with no parent is attached;
    /// the arguments are the asset's Id and the parent Id.
    /// </summary>
    public event Action<Guid, Guid?>? AssetParentSet;

    public event Action? ScanStarted;
    /// <summary>
    /// Arguments are the number of assets saved so far and the number to add. With 30 new assets in
    /// one batch of up to 100, the event fires once as (30, 30).
    /// </summary>
    public event Action<int, int>? ScanProgress;
    /// <summary>
    /// Raised from the finally block of ScanFolderAsync, so it fires on every exit, including early
    /// returns, cancellation and exceptions. The count stays 0 unless the batch loop was reached.
    /// </summary>
    public event Action<int>? ScanCompleted;

    /// <summary>
    /// Checked against the total row count of Assets across all folders, in ScanFolderAsync and
    /// AddAssetIfNewAsync, but not in AddChildAssetAsync.
    /// </summary>
    private const int TrialAssetLimit = 50;

    /// <summary>
    /// Keys include the leading dot, as Path.GetExtension returns them, and are matched ignoring
    /// case, so ".PNG" and ".png" both map to Image. Files with any other extension are ignored by
    /// every add path, and DetectType returns null for them.
    /// </summary>
    private static readonly Dictionary<string, AssetTypeEnum> ExtensionMap = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = AssetTypeEnum.Image,
        [".jpg"] = AssetTypeEnum.Image,
        [".jpeg"] = AssetTypeEnum.Image,
        [".gif"] = AssetTypeEnum.Image,
        [".bmp"] = AssetTypeEnum.Image,
        [".tiff"] = AssetTypeEnum.Image,
        [".tif"] = AssetTypeEnum.Image,
        [".webp"] = AssetTypeEnum.Image,
        [".psd"] = AssetTypeEnum.Image,
        [".mp4"] = AssetTypeEnum.Video,
        [".mov"] = AssetTypeEnum.Video,
        [".avi"] = AssetTypeEnum.Video,
        [".mkv"] = AssetTypeEnum.Video,
        [".wmv"] = AssetTypeEnum.Video,
        [".webm"] = AssetTypeEnum.Video,
        [".m4v"] = AssetTypeEnum.Video,
        [".mp3"] = AssetTypeEnum.Audio,
        [".wav"] = AssetTypeEnum.Audio,
        [".aac"] = AssetTypeEnum.Audio,
        [".flac"] = AssetTypeEnum.Audio,
        [".ogg"] = AssetTypeEnum.Audio,
        [".m4a"] = AssetTypeEnum.Audio,
        [".ttf"] = AssetTypeEnum.Font,
        [".otf"] = AssetTypeEnum.Font,
        [".woff"] = AssetTypeEnum.Font
    };

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ThumbnailService _thumbnailService;
    private readonly MediaMetadataService _metadataService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Case-insensitive copy of the saved ExcludedFilePaths, loaded once here and extended by
    /// RemoveAssetAsync. Changes made to the settings elsewhere after construction are not seen.
    /// </summary>
    private HashSet<string> _excludedPaths;

    public AssetScannerService(IDbContextFactory<AppDbContext> dbFactory, ThumbnailService thumbnailService, MediaMetadataService metadataService, SettingsService settingsService)
    {
        _dbFactory = dbFactory;
        _thumbnailService = thumbnailService;
        _metadataService = metadataService;
        _settingsService = settingsService;
        var settings = settingsService.LoadSettings();
        _excludedPaths = new HashSet<string>(settings.ExcludedFilePaths, StringComparer.OrdinalIgnoreCase);
    }

    public async Task ScanFolderAsync(WatchFolder watchFolder, CancellationToken ct = default)
    {
        ScanStarted?.Invoke();
        int addedCount = 0;

        try
        {
        if (!Directory.Exists(watchFolder.Path))
            return;

        // The whole filtered list is materialized before any database work, so an empty list
        // returns before a context is created.
        var allFiles = EnumerateFilesSafe(watchFolder.Path, watchFolder.IsRecursive)
            .Where(f => ExtensionMap.ContainsKey(Path.GetExtension(f)))
            .ToList();

        if (allFiles.Count == 0)
            return;

        // For both "C:\Media" and "C:\Media\" the prefix becomes "C:\Media\", so the existing set
        // excludes a sibling folder such as "C:\Media2".
        var prefix = watchFolder.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var existing = await db.Assets
            .Where(a => a.FilePath.StartsWith(prefix))
            .Select(a => a.FilePath)
            .ToHashSetAsync(ct);

        // Trial limit: check total count
        var totalCount = await db.Assets.CountAsync(ct);
        // For example, with 42 rows already stored, 8 slots remain. With 50 or more, the scan adds
        // nothing.
        var remaining = TrialAssetLimit - totalCount;
        if (remaining <= 0)
            return;

        var newAssets = new List<Asset>();
        foreach (var filePath in allFiles)
        {
            ct.ThrowIfCancellationRequested();

            if (existing.Contains(filePath))
                continue;

            if (_excludedPaths.Contains(filePath))
                continue;

            // A file may vanish between enumeration and this point; it is then skipped rather than
            // stored with stale size or dates.
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                continue;

            var asset = new Asset
            {
                FilePath = filePath,
                FileName = fileInfo.Name,
                AssetType = ExtensionMap[Path.GetExtension(filePath)],
                FileSize = fileInfo.Length,
                CreatedAt = fileInfo.CreationTimeUtc,
                ModifiedAt = fileInfo.LastWriteTimeUtc
            };

            newAssets.Add(asset);
        }

        if (newAssets.Count == 0)
            return;

        // Limit to remaining trial slots
        if (newAssets.Count > remaining)
            newAssets = newAssets.GetRange(0, remaining);

        // Set before saving, after newAssets has been cut to the first `remaining` entries in
        // enumeration order. ScanCompleted therefore reports this capped count.
        addedCount = newAssets.Count;
        const int batchSize = 100;
        for (int i = 0; i < newAssets.Count; i += batchSize)
        {
            ct.ThrowIfCancellationRequested();

            // Each batch takes Math.Min(100, count - i) items. For example, 250 items would give
            // 100, 100 and then 50.
            var batch = newAssets.GetRange(i, Math.Min(batchSize, newAssets.Count - i));
            await db.Assets.AddRangeAsync(batch, ct);
            // The rows must exist before the background tasks below look them up by Id in a new
            // context; otherwise FindAsync would return null.
            await db.SaveChangesAsync(ct);

            foreach (var asset in batch)
            {
                // Runs on its own context because the scan's context is disposed when this method
                // returns. The ThumbnailPath change on the shared Asset instance is posted to the
                // WPF dispatcher. If the row is gone by the time the thumbnail is ready, the
                // generated file is deleted instead. Errors while saving are swallowed.
                _ = Task.Run(async () =>
                {
                    var thumbPath = await _thumbnailService.GenerateAsync(asset);
                    if (thumbPath is not null)
                    {
                        try
                        {
                            await using var ctx = await _dbFactory.CreateDbContextAsync();
                            var dbAsset = await ctx.Assets.FindAsync(asset.Id);
                            if (dbAsset is not null)
                            {
                                dbAsset.ThumbnailPath = thumbPath;
                                await ctx.SaveChangesAsync();
                                Application.Current.Dispatcher.BeginInvoke(() => asset.ThumbnailPath = thumbPath);
                            }
                            else
                            {
                                // Asset was deleted, clean up orphaned thumbnail
                                if (File.Exists(thumbPath))
                                    try { File.Delete(thumbPath); } catch { }
                            }
                        }
                        catch { }
                    }
                });
                // The hash is written only to the database row; the in-memory asset keeps its old
                // FileHash, which is why RelinkMissingByHashAsync reloads hashes from the
                // database.
                _ = Task.Run(async () =>
                {
                    var hash = await FileHashService.ComputeHashAsync(asset.FilePath);
                    if (hash is not null)
                    {
                        await using var ctx = await _dbFactory.CreateDbContextAsync();
                        var dbAsset = await ctx.Assets.FindAsync(asset.Id);
                        if (dbAsset is not null)
                        {
                            dbAsset.FileHash = hash;
                            await ctx.SaveChangesAsync();
                        }
                    }
                });
                // Not awaited; the metadata insert and the UI update happen later, independent of
                // the scan.
                _ = ExtractAndSaveMetadataAsync(asset);
                AssetAdded?.Invoke(asset);
            }

            ScanProgress?.Invoke(i + batch.Count, newAssets.Count);
        }
        }
        finally
        {
            ScanCompleted?.Invoke(addedCount);
        }
    }

    /// <summary>
    /// Checks run in this order: exclusion, extension, an exact path already stored, the total-row
    /// limit, and whether the file still exists. Each failure returns silently.
    /// </summary>
    public async Task AddAssetIfNewAsync(string filePath)
    {
        if (_excludedPaths.Contains(filePath))
            return;

        var ext = Path.GetExtension(filePath);
        if (!ExtensionMap.TryGetValue(ext, out var assetType))
            return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        if (await db.Assets.AnyAsync(a => a.FilePath == filePath))
            return;

        // Uses >=, so at exactly 50 rows nothing more is added.
        if (await db.Assets.CountAsync() >= TrialAssetLimit)
            return;

        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
            return;

        var asset = new Asset
        {
            FilePath = filePath,
            FileName = fileInfo.Name,
            AssetType = assetType,
            FileSize = fileInfo.Length,
            CreatedAt = fileInfo.CreationTimeUtc,
            ModifiedAt = fileInfo.LastWriteTimeUtc
        };

        db.Assets.Add(asset);
        await db.SaveChangesAsync();

        _ = Task.Run(async () =>
        {
            var thumbPath = await _thumbnailService.GenerateAsync(asset);
            if (thumbPath is not null)
            {
                try
                {
                    await using var ctx = await _dbFactory.CreateDbContextAsync();
                    var dbAsset = await ctx.Assets.FindAsync(asset.Id);
                    if (dbAsset is not null)
                    {
                        dbAsset.ThumbnailPath = thumbPath;
                        await ctx.SaveChangesAsync();
                        Application.Current.Dispatcher.BeginInvoke(() => asset.ThumbnailPath = thumbPath);
                    }
                    else
                    {
                        if (File.Exists(thumbPath))
                            try { File.Delete(thumbPath); } catch { }
                    }
                }
                catch { }
            }
        });
        _ = Task.Run(async () =>
        {
            var hash = await FileHashService.ComputeHashAsync(filePath);
            if (hash is not null)
            {
                try
                {
                    await using var ctx = await _dbFactory.CreateDbContextAsync();
                    var dbAsset = await ctx.Assets.FindAsync(asset.Id);
                    if (dbAsset is not null)
                    {
                        dbAsset.FileHash = hash;
                        await ctx.SaveChangesAsync();
                    }
                }
                catch { }
            }
        });
        _ = ExtractAndSaveMetadataAsync(asset);
        AssetAdded?.Invoke(asset);
    }

    /// <summary>
    /// Inserts the metadata only if no row for this AssetId exists yet, so repeated calls add no
    /// duplicate. The Metadata property of the shared asset is set on the dispatcher after the
    /// save. Extraction returning null, or any save error, leaves the asset without metadata.
    /// </summary>
    private async Task ExtractAndSaveMetadataAsync(Asset asset)
    {
        var metadata = await _metadataService.ExtractAsync(asset);
        if (metadata is null) return;

        try
        {
            await using var ctx = await _dbFactory.CreateDbContextAsync();
            var exists = await ctx.AssetMetadataSet.AnyAsync(m => m.AssetId == asset.Id);
            if (!exists)
            {
                ctx.AssetMetadataSet.Add(metadata);
                await ctx.SaveChangesAsync();
                Application.Current.Dispatcher.BeginInvoke(() => asset.Metadata = metadata);
            }
        }
        catch { }
    }

    /// <summary>
    /// Skips the exclusion and trial-limit checks. If the path is already stored, the parent and
    /// gain are set only when it has no parent yet; otherwise the row is returned unchanged. New
    /// children get a thumbnail only, with no hash, no metadata and no dispatcher update.
    /// </summary>
    public async Task<Asset?> AddChildAssetAsync(string filePath, Guid parentId, float volumeGainDb)
    {
        var ext = Path.GetExtension(filePath);
        if (!ExtensionMap.TryGetValue(ext, out var assetType))
            return null;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Check if already registered — if so, update its parent
        var existing = await db.Assets.FirstOrDefaultAsync(a => a.FilePath == filePath);
        if (existing is not null)
        {
            if (existing.ParentAssetId is null)
            {
                existing.ParentAssetId = parentId;
                existing.VolumeGainDb = volumeGainDb;
                await db.SaveChangesAsync();
                AssetParentSet?.Invoke(existing.Id, parentId);
            }
            return existing;
        }

        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
            return null;

        var asset = new Asset
        {
            FilePath = filePath,
            FileName = fileInfo.Name,
            AssetType = assetType,
            FileSize = fileInfo.Length,
            CreatedAt = fileInfo.CreationTimeUtc,
            ModifiedAt = fileInfo.LastWriteTimeUtc,
            ParentAssetId = parentId,
            VolumeGainDb = volumeGainDb
        };

        db.Assets.Add(asset);
        await db.SaveChangesAsync();

        _ = Task.Run(async () =>
        {
            var thumbPath = await _thumbnailService.GenerateAsync(asset);
            if (thumbPath is not null)
            {
                try
                {
                    await using var ctx = await _dbFactory.CreateDbContextAsync();
                    var dbAsset = await ctx.Assets.FindAsync(asset.Id);
                    if (dbAsset is not null)
                    {
                        dbAsset.ThumbnailPath = thumbPath;
                        await ctx.SaveChangesAsync();
                    }
                }
                catch { }
            }
        });

        AssetAdded?.Invoke(asset);
        return asset;
    }

    /// <summary>
    /// The thumbnail is found from the stored path or, failing that, the cache lookup, and deleted
    /// before the row. The path is then excluded in memory and in saved settings. The Contains
    /// check keeps the settings list free of duplicates.
    /// </summary>
    public async Task RemoveAssetAsync(string filePath)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var asset = await db.Assets.FirstOrDefaultAsync(a => a.FilePath == filePath);
        if (asset is null)
            return;

        var thumbPath = asset.ThumbnailPath ?? _thumbnailService.GetCachedPath(asset.Id);
        if (thumbPath is not null && File.Exists(thumbPath))
            try { File.Delete(thumbPath); } catch { }

        db.Assets.Remove(asset);
        await db.SaveChangesAsync();

        _excludedPaths.Add(filePath);
        var settings = _settingsService.LoadSettings();
        if (!settings.ExcludedFilePaths.Contains(filePath, StringComparer.OrdinalIgnoreCase))
        {
            settings.ExcludedFilePaths.Add(filePath);
            _settingsService.SaveSettings(settings);
        }

        AssetRemoved?.Invoke(filePath);
    }

    /// <summary>
    /// Only reports the file as missing; nothing in the database changes, and paths not stored
    /// raise nothing.
    /// </summary>
    public async Task NotifyFileMissingAsync(string filePath)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var exists = await db.Assets.AnyAsync(a => a.FilePath == filePath);
        if (exists)
            AssetFileMissing?.Invoke(filePath);
    }

    /// <summary>
    /// Returns without touching the passed object if its row no longer exists. Otherwise the
    /// database row and then the in-memory asset get the new path and name. The thumbnail is
    /// cleared and IsFileMissing reset, and FileHash is kept. The new thumbnail is shown through
    /// the dispatcher before its path is saved.
    /// </summary>
    public async Task UpdateAssetPathAsync(Asset asset, string newPath)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var dbAsset = await db.Assets.FindAsync(asset.Id);
        if (dbAsset is null) return;

        dbAsset.FilePath = newPath;
        dbAsset.FileName = Path.GetFileName(newPath);
        dbAsset.ThumbnailPath = null; // regenerate
        await db.SaveChangesAsync();

        asset.FilePath = newPath;
        asset.FileName = dbAsset.FileName;
        asset.ThumbnailPath = null;
        asset.IsFileMissing = false;

        _ = Task.Run(async () =>
        {
            var thumbPath = await _thumbnailService.GenerateAsync(asset);
            if (thumbPath is not null)
            {
                Application.Current.Dispatcher.BeginInvoke(() => asset.ThumbnailPath = thumbPath);
                try
                {
                    await using var ctx = await _dbFactory.CreateDbContextAsync();
                    var storedAsset = await ctx.Assets.FindAsync(asset.Id);
                    if (storedAsset is not null)
                    {
                        storedAsset.ThumbnailPath = thumbPath;
                        await ctx.SaveChangesAsync();
                    }
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// Hashes computed in the background live only in the database, so stored values replace
    /// in-memory ones. The `??` keeps the in-memory hash when the row has none. When two missing
    /// assets share a hash, DistinctBy keeps only the first. Each match is removed from the lookup,
    /// so the first file in enumeration order wins and each asset is matched at most once. The loop
    /// stops early once all are found. Path updates run one by one after the search, and the return
    /// value is the count relinked.
    /// </summary>
    public async Task<int> RelinkMissingByHashAsync(IReadOnlyList<Asset> missingAssets, string searchFolder)
    {
        // The library's hashes: those computed in the background this session are in the database only
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            var ids = missingAssets.Select(a => a.Id).ToList();
            var stored = await db.Assets.Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.FileHash })
                .ToDictionaryAsync(a => a.Id, a => a.FileHash);
            foreach (var asset in missingAssets)
                asset.FileHash = stored.GetValueOrDefault(asset.Id) ?? asset.FileHash;
        }

        // Build hash -> asset lookup
        var hashToAsset = missingAssets
            .Where(a => a.FileHash is not null)
            .DistinctBy(a => a.FileHash)
            .ToDictionary(a => a.FileHash!, a => a);

        if (hashToAsset.Count == 0) return 0;

        // Enumerate files off the calling thread
        var files = await Task.Run(() => EnumerateFilesSafe(searchFolder, recursive: true).ToList());

        var found = new List<(Asset Asset, string NewPath)>();

        foreach (var file in files)
        {
            if (hashToAsset.Count == 0) break;
            try
            {
                var hash = await FileHashService.ComputeHashAsync(file);
                if (hash is not null && hashToAsset.Remove(hash, out var matched))
                    found.Add((matched, file));
            }
            catch { }
        }

        foreach (var (asset, newPath) in found)
            await UpdateAssetPathAsync(asset, newPath);

        return found.Count;
    }

    /// <summary>
    /// Loads Id, path and thumbnail for every row and filters in memory with a case-insensitive
    /// prefix. With the prefix "D:\Shots\", "D:\Shots2\a.png" does not match. Thumbnails are
    /// deleted before the rows. Unlike RemoveAssetAsync, the paths are not added to the excluded
    /// set. AssetRemoved fires per path after the save.
    /// </summary>
    public async Task RemoveAssetsByFolderAsync(string folderPath)
    {
        // Normalize to full path with trailing separator to match FullPath prefixes in DB
        var normalized = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = normalized + Path.DirectorySeparatorChar;

        await using var db = await _dbFactory.CreateDbContextAsync();

        var matching = await db.Assets
            .Select(a => new { a.Id, a.FilePath, a.ThumbnailPath })
            .ToListAsync();
        matching = matching.Where(a => a.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

        if (matching.Count == 0) return;

        foreach (var asset in matching)
        {
            if (asset.ThumbnailPath is not null && File.Exists(asset.ThumbnailPath))
                try { File.Delete(asset.ThumbnailPath); } catch { }
        }

        var ids = matching.Select(m => m.Id).ToHashSet();
        var toRemove = await db.Assets.Where(a => ids.Contains(a.Id)).ToListAsync();
        db.Assets.RemoveRange(toRemove);
        await db.SaveChangesAsync();

        foreach (var asset in matching)
            AssetRemoved?.Invoke(asset.FilePath);
    }

    /// <summary>
    /// Newest registrations come first, with Tags and Metadata loaded eagerly in a context that is
    /// disposed before the list is returned.
    /// </summary>
    public async Task<List<Asset>> GetAllAssetsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Assets
            .Include(a => a.Tags)
            .Include(a => a.Metadata)
            .OrderByDescending(a => a.RegisteredAt)
            .ToListAsync();
    }

    /// <summary>
    /// Handles only assets whose ThumbnailPath is null or points to a missing file. A cached file
    /// is reused first; otherwise only Image and Video assets are regenerated, so Audio and Font
    /// assets without a cache stay without a thumbnail. Generation is awaited one asset at a time.
    /// The database writes run afterwards in one background task, with one context per row.
    /// </summary>
    public async Task RegenerateMissingThumbnailsAsync(IReadOnlyList<Asset> assets)
    {
        // Collect assets that need DB updates (found on disk or newly generated)
        var needsDbUpdate = new List<(Guid Id, string Path)>();
        var toGenerate = new List<Asset>();

        foreach (var asset in assets)
        {
            if (asset.ThumbnailPath is null || !File.Exists(asset.ThumbnailPath))
            {
                var cached = _thumbnailService.GetCachedPath(asset.Id);
                if (cached is not null)
                {
                    asset.ThumbnailPath = cached;
                    needsDbUpdate.Add((asset.Id, cached));
                }
                else if (asset.AssetType is AssetTypeEnum.Image or AssetTypeEnum.Video)
                {
                    toGenerate.Add(asset);
                }
            }
        }

        foreach (var asset in toGenerate)
        {
            var thumbPath = await _thumbnailService.GenerateAsync(asset);
            if (thumbPath is not null)
            {
                asset.ThumbnailPath = thumbPath;
                needsDbUpdate.Add((asset.Id, thumbPath));
            }
        }

        if (needsDbUpdate.Count > 0)
        {
            _ = Task.Run(async () =>
            {
                foreach (var (id, path) in needsDbUpdate)
                {
                    try
                    {
                        await using var ctx = await _dbFactory.CreateDbContextAsync();
                        var dbAsset = await ctx.Assets.FindAsync(id);
                        if (dbAsset is not null)
                        {
                            dbAsset.ThumbnailPath = path;
                            await ctx.SaveChangesAsync();
                        }
                    }
                    catch { }
                }
            });
        }
    }

    /// <summary>
    /// Lazy depth-first walk: a directory's own files are yielded before its subdirectories are
    /// visited. The collections are obtained inside try blocks because C# does not allow yield
    /// return inside a try with a catch. An access or IO error while listing a directory ends that
    /// directory's branch without an exception.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(string path, bool recursive)
    {
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly);
        }
        catch (UnauthorizedAccessException) { yield break; }
        catch (IOException) { yield break; }

        foreach (var f in files)
            yield return f;

        if (!recursive) yield break;

        IEnumerable<string> dirs;
        try
        {
            dirs = Directory.EnumerateDirectories(path);
        }
        catch (UnauthorizedAccessException) { yield break; }
        catch (IOException) { yield break; }

        foreach (var dir in dirs)
        {
            foreach (var f in EnumerateFilesSafe(dir, recursive: true))
                yield return f;
        }
    }

    /// <summary>
    /// Uses the same table as scanning. A path with no extension gets "" from Path.GetExtension,
    /// which is not a key, so the result is null.
    /// </summary>
    public static AssetTypeEnum? DetectType(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        return ExtensionMap.TryGetValue(ext, out var t) ? t : null;
    }
}
