using System.Runtime.CompilerServices;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Services;
using MaterialManager.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MaterialManager.Tests;

/// <summary>
/// The program's services joined as App.BuildServices joins them (without the WPF window and the
/// view models whose constructors need WPF), over a fresh library database and settings folder.
/// </summary>
public sealed class TestServices : IDisposable
{
    /// <summary>
    /// %APPDATA% (settings, thumbnails, backup) is $XDG_CONFIG_HOME here: point it at a fresh
    /// folder so no test reads or writes the user's own files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("mm-appdata-").FullName);

    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MaterialManager");

    public string Folder { get; } = Directory.CreateTempSubdirectory("mm-test-").FullName;
    public ServiceProvider Provider { get; }

    public TestServices(string? dbPath = null)
    {
        // Each test starts from default settings.
        Directory.CreateDirectory(AppDataFolder);
        File.Delete(SettingsService.SettingsPath);
        dbPath ??= Path.Combine(Folder, "materials.db");

        var services = new ServiceCollection();
        services.AddDbContextFactory<AppDbContext>(opt =>
            opt.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        services.AddSingleton<DatabaseService>();
        services.AddSingleton<ThumbnailService>();
        services.AddSingleton<MediaMetadataService>();
        services.AddSingleton<AssetScannerService>();
        services.AddSingleton<WatchFolderService>();
        services.AddSingleton<FolderWatcherService>();
        services.AddSingleton<ProjectService>();
        services.AddSingleton<ExportService>();
        services.AddSingleton<CollectionService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<TagService>();
        services.AddSingleton<FileHashService>();
        services.AddSingleton<VolumeAdjustService>();
        services.AddSingleton<LogService>();
        services.AddSingleton<FolderTreeViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<DuplicateManagerViewModel>();
        Provider = services.BuildServiceProvider();
        Get<DatabaseService>().InitializeAsync().GetAwaiter().GetResult();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public AppDbContext CreateDb() => Get<IDbContextFactory<AppDbContext>>().CreateDbContext();

    /// <summary>Writes a mono 16-bit WAV of the given samples (-1..1) and returns its path.</summary>
    public string WriteWav(string relativePath, float[] samples, int sampleRate = 8000)
    {
        var path = Path.Combine(Folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, 1)))
            writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    /// <summary>A short WAV whose content differs for each seed.</summary>
    public string WriteWav(string relativePath, int seed) =>
        WriteWav(relativePath, Enumerable.Range(0, 800).Select(i => (float)Math.Sin((i + seed) * 0.05) * 0.5f).ToArray());

    public void Dispose()
    {
        Provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
