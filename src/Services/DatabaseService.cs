/*
 * Prepares the database at startup. EnsureCreatedAsync builds the schema from the model only when
 * the database does not exist yet, and leaves an existing database as it is, whatever its schema.
 */
using MaterialManager.Infrastructure.Database;
using Microsoft.EntityFrameworkCore;

namespace MaterialManager.Services;

public class DatabaseService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public DatabaseService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>新しいライブラリならスキーマを作成する。既存のデータはそのまま残る。</summary>
    public async Task InitializeAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.Database.EnsureCreatedAsync();
    }
}
