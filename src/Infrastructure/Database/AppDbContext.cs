/*
 * Entity Framework Core context for the library database. It exposes one set per entity and wires
 * each asset to its metadata, tags, collections and projects. The services create short-lived
 * instances of it through a context factory.
 */
using MaterialManager.Models;
using Microsoft.EntityFrameworkCore;

namespace MaterialManager.Infrastructure.Database;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<AssetMetadata> AssetMetadataSet => Set<AssetMetadata>();
    public DbSet<WatchFolder> WatchFolders => Set<WatchFolder>();
    public DbSet<AssetUsage> AssetUsages => Set<AssetUsage>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Collection> Collections => Set<Collection>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // One-to-one relationship with the key on AssetMetadata.AssetId, so Asset needs no foreign
        // key of its own; deleting an asset also deletes its metadata row.
        modelBuilder.Entity<Asset>()
            .HasOne(a => a.Metadata)
            .WithOne()
            .HasForeignKey<AssetMetadata>(m => m.AssetId)
            .OnDelete(DeleteBehavior.Cascade);

        // Tags and collections use join tables that EF creates by convention, with no entity class
        // of their own.
        modelBuilder.Entity<Asset>()
            .HasMany(a => a.Tags)
            .WithMany(t => t.Assets);

        modelBuilder.Entity<Asset>()
            .HasMany(a => a.Collections)
            .WithMany(c => c.Assets);

        // Asset–project links go through the explicit AssetUsage entity keyed on (ProjectId,
        // AssetId), so a pair can exist only once and ProjectService can insert or delete usage
        // rows directly.
        modelBuilder.Entity<Asset>()
            .HasMany(a => a.Projects)
            .WithMany(p => p.Assets)
            .UsingEntity<AssetUsage>(
                r => r.HasOne<Project>().WithMany().HasForeignKey(u => u.ProjectId),
                l => l.HasOne<Asset>().WithMany().HasForeignKey(u => u.AssetId),
                j => j.HasKey(u => new { u.ProjectId, u.AssetId }));
    }
}
