/*
 * Reads and changes collections in the library database. Each method opens and disposes its own
 * context from the factory, so no tracked state is shared between calls. Plain collections hold
 * assets through the many-to-many link. Smart collections store a SmartCollectionFilter as JSON
 * and get their assets by re-running that filter over the whole library every time they are read.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;

namespace MaterialManager.Services;

/// <summary>コレクション（通常・スマート）を管理するサービス。</summary>
public class CollectionService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public CollectionService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<Collection>> GetAllCollectionsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Oldest first, so new collections appear at the end.
        return await db.Collections.OrderBy(c => c.CreatedAt).ToListAsync();
    }

    public async Task<Collection> CreateCollectionAsync(string name)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var collection = new Collection { Name = name };
        db.Collections.Add(collection);
        await db.SaveChangesAsync();
        return collection;
    }

    /// <summary>条件を JSON で保存したスマートコレクションを作成する。</summary>
    public async Task<Collection> CreateSmartCollectionAsync(string name, SmartCollectionFilter filter)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The filter is serialised once, at creation; later changes to the passed object are not
        // stored.
        var collection = new Collection { Name = name, IsSmartCollection = true, FilterJson = JsonSerializer.Serialize(filter) };
        db.Collections.Add(collection);
        await db.SaveChangesAsync();
        return collection;
    }

    public async Task RenameCollectionAsync(Guid id, string name)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var collection = await db.Collections.FindAsync(id);
        // An unknown id is ignored without an error.
        if (collection == null) return;
        collection.Name = name;
        await db.SaveChangesAsync();
    }

    /// <summary>コレクションを削除する。アセットはライブラリに残る。</summary>
    public async Task DeleteCollectionAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Runs one DELETE in the database without loading or tracking the row; an unknown id
        // deletes nothing.
        await db.Collections.Where(c => c.Id == id).ExecuteDeleteAsync();
    }

    /// <summary>アセットをコレクションに追加する。追加済みなら何もしない。</summary>
    public async Task AddAssetToCollectionAsync(Guid collectionId, Guid assetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The filtered Include loads at most the one asset in question. A non-empty list therefore
        // means the asset is already a member, and the rest of the collection is never loaded.
        var collection = await db.Collections
            .Include(c => c.Assets.Where(a => a.Id == assetId))
            .FirstOrDefaultAsync(c => c.Id == collectionId);
        if (collection == null || collection.Assets.Count > 0) return;
        var asset = await db.Assets.FindAsync(assetId);
        // An unknown collection id or asset id ends the call without saving.
        if (asset == null) return;
        collection.Assets.Add(asset);
        await db.SaveChangesAsync();
    }

    public async Task RemoveAssetFromCollectionAsync(Guid collectionId, Guid assetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var collection = await db.Collections
            .Include(c => c.Assets.Where(a => a.Id == assetId))
            .FirstOrDefaultAsync(c => c.Id == collectionId);
        if (collection == null || collection.Assets.Count == 0) return;
        // Only the matching asset was loaded, so Clear removes just that one link and the other
        // members stay.
        collection.Assets.Clear();
        await db.SaveChangesAsync();
    }

    /// <summary>コレクションのアセットをタグ・メタデータ付きでファイル名順に返す。</summary>
    public async Task<List<Asset>> GetCollectionAssetsAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Filters through the many-to-many navigation, so the membership test runs in SQL over the
        // join table.
        return await db.Assets
            .Include(a => a.Tags)
            .Include(a => a.Metadata)
            .Where(a => a.Collections.Any(c => c.Id == id))
            .OrderBy(a => a.FileName)
            .ToListAsync();
    }

    /// <summary>
    /// 保存された条件に合うライブラリ内の全アセットを返す。
    /// 判定はアセットブラウザと同じ: キーワード（ファイル名かメモに大文字小文字を区別せず含む）、種別、お気に入り、タグ（すべて含む AND）。
    /// </summary>
    public async Task<List<Asset>> GetSmartCollectionAssetsAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var collection = await db.Collections.FindAsync(id);
        // A missing id, or a collection without FilterJson such as a plain one, gives an empty
        // list.
        if (collection?.FilterJson is not { } json) return [];
        // JSON holding the literal null deserialises to null, and a filter with default values is
        // used instead.
        var filter = JsonSerializer.Deserialize<SmartCollectionFilter>(json) ?? new SmartCollectionFilter();

        // Every asset is loaded with its tags and metadata, newest first, and the filter is
        // applied in memory, so the cost grows with the size of the library.
        var assets = await db.Assets
            .Include(a => a.Tags)
            .Include(a => a.Metadata)
            .OrderByDescending(a => a.RegisteredAt)
            .ToListAsync();

        var text = filter.SearchText;
        // Each condition passes when it is unset. Example: text "cat" with no type, FavoritesOnly
        // false and no TagIds keeps "Cat.png" and any asset whose note contains "CAT", since All
        // over an empty list is true.
        return assets.Where(a =>
                (string.IsNullOrWhiteSpace(text)
                    || a.FileName.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || (a.Note?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
                && (!filter.TypeFilter.HasValue || a.AssetType == filter.TypeFilter.Value)
                && (!filter.FavoritesOnly || a.IsFavorite)
                && filter.TagIds.All(tagId => a.Tags.Any(t => t.Id == tagId)))
            .ToList();
    }
}
