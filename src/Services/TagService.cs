/*
 * Stores tags in the library database and sets which tags an asset carries. Each method opens its
 * own context. SetAssetTagsAsync replaces an asset's whole tag set in one save and lets EF work
 * out which link rows to add or remove.
 */
using Microsoft.EntityFrameworkCore;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;

namespace MaterialManager.Services;

/// <summary>タグの作成・編集・削除と、アセットへのタグ付けを行うサービス。</summary>
public class TagService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public TagService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>全タグを名前順で返す。</summary>
    public async Task<List<Tag>> GetAllTagsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Tags.OrderBy(t => t.Name).ToListAsync();
    }

    public async Task<Tag> CreateTagAsync(string name, string color)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tag = new Tag { Name = name, Color = color };
        db.Tags.Add(tag);
        await db.SaveChangesAsync();
        return tag;
    }

    public async Task UpdateTagAsync(Guid id, string name, string color)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tag = await db.Tags.FindAsync(id);
        // An unknown id is ignored.
        if (tag == null) return;
        tag.Name = name;
        tag.Color = color;
        await db.SaveChangesAsync();
    }

    /// <summary>タグを削除する。付いていた全アセットから外れる。</summary>
    public async Task DeleteTagAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Runs one DELETE without loading the tag; an unknown id deletes nothing.
        await db.Tags.Where(t => t.Id == id).ExecuteDeleteAsync();
    }

    /// <summary>アセットのタグを指定したタグだけにする（存在しない ID は無視）。</summary>
    public async Task SetAssetTagsAsync(Guid assetId, IEnumerable<Guid> tagIds)
    {
        // Materialised first so the ids are enumerated only once and can be sent to the query as a
        // list.
        var ids = tagIds.ToList();
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The tags are included so that Clear below acts on the current links; otherwise EF would
        // have no loaded links to remove.
        var asset = await db.Assets.Include(a => a.Tags).FirstOrDefaultAsync(a => a.Id == assetId);
        if (asset == null) return;
        // 既に付いているタグは同じインスタンスが返るので、差分だけが保存される
        var tags = await db.Tags.Where(t => ids.Contains(t.Id)).ToListAsync();
        // Example: with A and B attached and B and C requested, Clear and then AddRange make EF
        // delete the A link and insert C while B is untouched. Unknown ids and repeated ids add
        // nothing.
        asset.Tags.Clear();
        asset.Tags.AddRange(tags);
        await db.SaveChangesAsync();
    }
}
