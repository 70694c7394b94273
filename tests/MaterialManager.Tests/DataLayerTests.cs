/*
 * Checks the storage layer against real SQLite files. It covers the library database surviving a
 * restart, settings round-tripping through their JSON file, backup and restore through a zip, and
 * removing an asset clearing its link tables. Each test builds its own TestServices and takes
 * services from it. The restore test alone puts its database at the app-data path and deletes it
 * itself.
 */
using System.IO.Compression;
using MaterialManager.Models;
using MaterialManager.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace MaterialManager.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task StartupCreatesLibraryAndASecondStartKeepsIt()
    {
        using var first = new TestServices();
        await first.Get<WatchFolderService>().AddAsync(first.Folder);

        // The next start opens the same file and initialises it again.
        using var second = new TestServices(Path.Combine(first.Folder, "materials.db"));
        // Only the folder added through the first instance comes back, so reopening the existing
        // database neither wiped nor duplicated its rows.
        Assert.Equal(first.Folder, Assert.Single(await second.Get<WatchFolderService>().GetAllAsync()).Path);
    }

    [Fact]
    public void SettingsSurviveSaveAndLoadAndBadFilesGiveDefaults()
    {
        using var s = new TestServices();
        var service = s.Get<SettingsService>();
        var settings = service.LoadSettings();
        settings.ThemeName = "Dark";
        service.SaveSettings(settings);
        Assert.Equal("Dark", service.LoadSettings().ThemeName);

        // A cut-off JSON document must not throw. Loading falls back to defaults, whose theme is
        // Light, and a deleted file gives the same defaults.
        File.WriteAllText(SettingsService.SettingsPath, "{ \"ThemeName\": ");
        Assert.Equal("Light", service.LoadSettings().ThemeName);
        File.Delete(SettingsService.SettingsPath);
        Assert.Equal("Light", service.LoadSettings().ThemeName);
    }

    [Fact]
    public async Task RestoreBringsBackBackupAndRefusesZipWithoutLibrary()
    {
        // This database lives at the app-data path, not in the test's folder, so the finally block
        // removes it along with its WAL and shared-memory side files.
        var dbPath = Path.Combine(TestServices.AppDataFolder, "materials.db");
        try
        {
            using var s = new TestServices(dbPath);
            var folders = s.Get<WatchFolderService>();
            var settings = s.Get<SettingsService>();
            await folders.AddAsync("/before");
            // The backed-up state is the folder /before plus settings with theme Dark and the
            // language left at its default, which the check below expects to be ja.
            settings.SaveSettings(new AppSettings { ThemeName = "Dark" });
            var zip = Path.Combine(s.Folder, "backup.zip");
            await BackupService.BackupAsync(zip);

            await folders.AddAsync("/after");
            settings.SaveSettings(new AppSettings { Language = "en" });
            await BackupService.RestoreAsync(zip);
            async Task AssertBackupState()
            {
                Assert.Equal("/before", Assert.Single(await folders.GetAllAsync()).Path);
                var restored = settings.LoadSettings();
                Assert.Equal(("Dark", "ja"), (restored.ThemeName, restored.Language));
            }
            await AssertBackupState();

            // A zip holding settings but no library must be refused with InvalidDataException, and
            // the repeated check shows the refusal changed neither folders nor settings.
            var noLibrary = Path.Combine(s.Folder, "nolib.zip");
            using (var z = ZipFile.Open(noLibrary, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("settings.json").Open()))
                w.Write("{ \"ThemeName\": \"Light\" }");
            await Assert.ThrowsAsync<InvalidDataException>(() => BackupService.RestoreAsync(noLibrary));
            await AssertBackupState();
        }
        finally
        {
            // Pooled connections can keep the database file open; clearing the pools lets the
            // deletes below succeed.
            SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                File.Delete(dbPath + suffix);
        }
    }

    [Fact]
    public async Task RemovingALinkedAssetLeavesNoRowsBehind()
    {
        using var s = new TestServices();
        var path = Path.Combine(s.Folder, "linked.wav");
        var asset = new Asset { FilePath = path, FileName = "linked.wav", AssetType = AssetTypeEnum.Audio };
        await using (var db = s.CreateDb())
        {
            db.Assets.Add(asset);
            db.AssetMetadataSet.Add(new AssetMetadata { AssetId = asset.Id, SampleRate = 8000 });
            await db.SaveChangesAsync();
        }
        var tag = await s.Get<TagService>().CreateTagAsync("bgm", "#FF0000");
        await s.Get<TagService>().SetAssetTagsAsync(asset.Id, [tag.Id]);
        var project = await s.Get<ProjectService>().CreateProjectAsync("p", null);
        await s.Get<ProjectService>().AddAssetToProjectAsync(project.Id, asset.Id);
        var collection = await s.Get<CollectionService>().CreateCollectionAsync("c");
        await s.Get<CollectionService>().AddAssetToCollectionAsync(collection.Id, asset.Id);

        await s.Get<AssetScannerService>().RemoveAssetAsync(path);

        await using (var db = s.CreateDb())
        {
            foreach (var table in new[] { "Assets", "AssetMetadataSet", "AssetUsages", "AssetTag", "AssetCollection" })
                Assert.Equal(0, await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM \"" + table + "\"").SingleAsync());
            // The tag, project and collection themselves survive: 1 + 1 + 1 = 3.
            Assert.Equal(3, await db.Tags.CountAsync() + await db.Projects.CountAsync() + await db.Collections.CountAsync());
        }
    }
}
