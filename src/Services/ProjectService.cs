/*
 * Manages projects and the AssetUsage rows that link them to assets, with each method using its
 * own short-lived context from the factory. Links are inserted and deleted as AssetUsage rows
 * directly, without loading the project or the asset. Queries find a project's assets, or an
 * asset's projects, through correlated subqueries on that table.
 */
using Microsoft.EntityFrameworkCore;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;

namespace MaterialManager.Services;

/// <summary>プロジェクトと、その使用素材（AssetUsage）を管理するサービス。</summary>
public class ProjectService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public ProjectService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<Project>> GetAllProjectsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Oldest first, by creation time.
        return await db.Projects.OrderBy(p => p.CreatedAt).ToListAsync();
    }

    public async Task<Project> CreateProjectAsync(string name, string? description)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var project = new Project { Name = name, Description = description };
        db.Projects.Add(project);
        await db.SaveChangesAsync();
        return project;
    }

    public async Task RenameProjectAsync(Guid id, string name)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var project = await db.Projects.FindAsync(id);
        // An unknown id saves nothing and raises no error.
        if (project == null) return;
        project.Name = name;
        await db.SaveChangesAsync();
    }

    /// <summary>プロジェクトを削除する。使用記録は一緒に消え、素材はライブラリに残る。</summary>
    public async Task DeleteProjectAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // ExecuteDeleteAsync bypasses the change tracker, so removing the usage rows relies on the
        // database's cascade on AssetUsage.ProjectId.
        await db.Projects.Where(p => p.Id == id).ExecuteDeleteAsync();
    }

    /// <summary>素材をプロジェクトに追加する。追加済みなら何もしない。</summary>
    public async Task AddAssetToProjectAsync(Guid projectId, Guid assetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The (ProjectId, AssetId) pair is the key, so inserting it twice would fail on save; this
        // check makes a repeated call do nothing.
        if (await db.AssetUsages.AnyAsync(u => u.ProjectId == projectId && u.AssetId == assetId)) return;
        // Only the link row is added; the ids are not checked here against existing projects or
        // assets.
        db.AssetUsages.Add(new AssetUsage { ProjectId = projectId, AssetId = assetId });
        await db.SaveChangesAsync();
    }

    public async Task RemoveAssetFromProjectAsync(Guid projectId, Guid assetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Deletes in the database directly; a link that does not exist deletes nothing.
        await db.AssetUsages.Where(u => u.ProjectId == projectId && u.AssetId == assetId).ExecuteDeleteAsync();
    }

    /// <summary>プロジェクトの素材をタグ・メタデータ付きでファイル名順に返す。</summary>
    public async Task<List<Asset>> GetProjectAssetsAsync(Guid projectId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Uses a correlated subquery on AssetUsages rather than a navigation, and orders the
        // results by file name.
        return await db.Assets
            .Include(a => a.Tags)
            .Include(a => a.Metadata)
            .Where(a => db.AssetUsages.Any(u => u.ProjectId == projectId && u.AssetId == a.Id))
            .OrderBy(a => a.FileName)
            .ToListAsync();
    }

    /// <summary>素材を使用しているプロジェクト一覧（プレビューの「使用プロジェクト」）。</summary>
    public async Task<List<Project>> GetProjectsByAssetAsync(Guid assetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ordered by name, unlike GetAllProjectsAsync, which orders by creation time.
        return await db.Projects
            .Where(p => db.AssetUsages.Any(u => u.ProjectId == p.Id && u.AssetId == assetId))
            .OrderBy(p => p.Name)
            .ToListAsync();
    }
}
