/*
 * Computes SHA-256 content hashes for asset files and stores them on the matching database rows,
 * so identical content can be recognised whatever its path. The static ComputeHashAsync does the
 * hashing and turns any missing or unreadable file into null. The backfill and full-recompute
 * passes read an Id and path list once, then hash in parallel, each item saving through its own
 * short-lived context. RecomputeHashAsync updates a single asset by path, and FindDuplicatesAsync
 * groups the stored hashes to report repeats.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;

namespace MaterialManager.Services;

/// <summary>
/// ファイルの SHA-256 ハッシュ計算・重複検出サービス。
/// ファイルパスが変わっても同一コンテンツを一意に識別できる。
/// </summary>
public class FileHashService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SettingsService _settingsService;

    public FileHashService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settingsService)
    {
        _dbFactory = dbFactory;
        _settingsService = settingsService;
    }

    /// <summary>
    /// ファイルの SHA-256 ハッシュを計算して小文字16進数文字列を返す。
    /// ファイルが存在しない場合は null を返す。
    /// </summary>
    public static async Task<string?> ComputeHashAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath)) return null;
        try
        {
            await using var stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, ct);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// FileHash が未計算（null）のアセットを並列でバックフィルする。
    /// </summary>
    public async Task ComputeMissingHashesAsync(IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var items = await db.Assets
            .Where(a => a.FileHash == null)
            .Select(a => new { a.Id, a.FilePath })
            .ToListAsync(ct);

        int total = items.Count;
        int done = 0;

        // MaxConcurrency is read once per pass. Each item opens its own context because one
        // DbContext must not be shared across parallel tasks.
        await Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = _settingsService.LoadSettings().MaxConcurrency, CancellationToken = ct }, async (item, token) =>
        {
            var hash = await ComputeHashAsync(item.FilePath, token);
            // Unreadable files keep a null hash, so a later call picks them up again.
            if (hash != null)
            {
                await using var ctx = await _dbFactory.CreateDbContextAsync(token);
                var asset = await ctx.Assets.FindAsync([item.Id], token);
                if (asset != null)
                {
                    asset.FileHash = hash;
                    await ctx.SaveChangesAsync(token);
                }
            }
            // Interlocked makes each report carry a distinct count from 1 to total, but reports
            // can arrive out of order.
            progress?.Report((Interlocked.Increment(ref done), total));
        });
    }

    /// <summary>
    /// ファイルが変更された際にハッシュを再計算して DB を更新する（FSW Changed ハンドラ等から呼ぶ）。
    /// </summary>
    public async Task RecomputeHashAsync(string filePath)
    {
        // When the file is gone or unreadable, the hash is null and that null is written, clearing
        // the old value. A path with no matching asset leaves the database unchanged.
        var hash = await ComputeHashAsync(filePath);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var asset = await db.Assets.FirstOrDefaultAsync(a => a.FilePath == filePath);
        if (asset != null)
        {
            asset.FileHash = hash;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// 全アセットのファイルハッシュを計算して DB を更新する（非同期・並列数は設定の MaxConcurrency）。
    /// </summary>
    public async Task ComputeAllHashesAsync(IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var items = await db.Assets
            .Select(a => new { a.Id, a.FilePath })
            .ToListAsync(ct);

        int total = items.Count;
        int done  = 0;

        await Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = _settingsService.LoadSettings().MaxConcurrency, CancellationToken = ct }, async (item, token) =>
        {
            // Unlike the backfill, a null hash is saved too, so assets whose files cannot be read
            // lose any earlier hash.
            var hash = await ComputeHashAsync(item.FilePath, token);
            await using var ctx = await _dbFactory.CreateDbContextAsync(token);
            var asset = await ctx.Assets.FindAsync([item.Id], token);
            if (asset != null) { asset.FileHash = hash; await ctx.SaveChangesAsync(token); }
            progress?.Report((Interlocked.Increment(ref done), total));
        });
    }

    /// <summary>
    /// FileHash が同じアセットグループ（重複候補）を返す。
    /// </summary>
    public async Task<List<List<Asset>>> FindDuplicatesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Sorting by RegisteredAt before grouping keeps each group oldest-first, because GroupBy
        // preserves source order within a group.
        var withHash = await db.Assets
            .Where(a => a.FileHash != null)
            .OrderBy(a => a.RegisteredAt)
            .ToListAsync();

        return withHash
            .GroupBy(a => a.FileHash)
            .Where(g => g.Count() > 1)
            .Select(g => g.ToList())
            .ToList();
    }
}
