/*
 * Lists, adds and removes watch folder records through Entity Framework Core. Each call opens a
 * fresh, short-lived context from the factory and disposes it when the call ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Models;

namespace MaterialManager.Services;

public class WatchFolderService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public WatchFolderService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<WatchFolder>> GetAllAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.WatchFolders.ToListAsync();
    }

    public async Task<WatchFolder> AddAsync(string path, bool isRecursive = true)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The Id comes from the model's Guid default, so the returned object already carries it
        // before saving.
        var folder = new WatchFolder { Path = path, IsRecursive = isRecursive };
        db.WatchFolders.Add(folder);
        await db.SaveChangesAsync();
        return folder;
    }

    public async Task RemoveAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var folder = await db.WatchFolders.FindAsync(id);
        // An unknown id is ignored without error.
        if (folder != null)
        {
            db.WatchFolders.Remove(folder);
            await db.SaveChangesAsync();
        }
    }
}
