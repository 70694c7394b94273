/*
 * Drives the folder tree, folder watcher and settings dialog through their view models and
 * services, then checks what reaches the database and the settings file. Rows are planted with
 * AddRowAsync and files written with WriteWav, so each test fixes which assets exist before it
 * acts.
 */
using MaterialManager.Models;
using MaterialManager.Services;
using MaterialManager.ViewModels;

namespace MaterialManager.Tests;

public class FolderAndSettingsTests
{
    [Fact]
    public async Task RemoveFolder_RemovesItAndOnlyTheAssetsUnderIt()
    {
        using var t = new TestServices();
        var music = Directory.CreateDirectory(Path.Combine(t.Folder, "Music")).FullName;
        // Music2 starts with the same text as Music, so the removal must match whole folder paths,
        // not string prefixes; the asset in Music2 has to survive.
        var music2 = Directory.CreateDirectory(Path.Combine(t.Folder, "Music2")).FullName;
        var vm = t.Get<FolderTreeViewModel>();
        await vm.AddFolderAsync(music);
        await vm.AddFolderAsync(music2);
        await vm.AddFolderAsync(music); // already watched: nothing added
        await t.AddRowAsync(Path.Combine(music, "a.wav"));
        // A file in a subfolder of Music counts as under it and is removed too.
        await t.AddRowAsync(Path.Combine(music, "sub", "b.wav"));
        var kept = await t.AddRowAsync(Path.Combine(music2, "c.wav"));

        vm.SelectedFolder = vm.WatchFolders.Single(f => f.Path == music);
        await vm.RemoveFolderAsync();

        Assert.Equal([music2], (await t.Get<WatchFolderService>().GetAllAsync()).Select(f => f.Path));
        Assert.Equal([music2], vm.WatchFolders.Select(f => f.Path));
        Assert.Equal(kept.Id, Assert.Single(await t.RowsAsync()).Id);
    }

    [Fact]
    public async Task AddFolder_StoresTheSavedRecursiveScanSetting()
    {
        using var t = new TestServices();
        // The folder is added after this save, and its stored IsRecursive must follow the saved
        // false.
        t.Get<SettingsService>().SaveSettings(new AppSettings { RecursiveScan = false });
        var folder = Directory.CreateDirectory(Path.Combine(t.Folder, "empty")).FullName;

        await t.Get<FolderTreeViewModel>().AddFolderAsync(folder);

        Assert.False(Assert.Single(await t.Get<WatchFolderService>().GetAllAsync()).IsRecursive);
    }

    [Fact]
    public async Task Watcher_RehashesChangedFile_ReportsDeletedFile_DropsDeletedFolder()
    {
        using var t = new TestServices();
        var root = Path.Combine(t.Folder, "watched");
        var changed = t.WriteWav("watched/a.wav", 1);
        var oldHash = await FileHashService.ComputeHashAsync(changed);
        await t.AddRowAsync(changed, oldHash);
        // Three watcher cases follow: one file rewritten with other content, one deleted, and one
        // lost together with its whole subfolder.
        var deleted = await t.AddRowAsync(t.WriteWav("watched/b.wav", 2));
        var inSub = await t.AddRowAsync(t.WriteWav("watched/sub/c.wav", 3));
        var missing = new List<string>();
        // The event may be raised off the test thread, so the list is touched only under its lock.
        t.Get<AssetScannerService>().AssetFileMissing += p => { lock (missing) missing.Add(p); };
        t.Get<FolderWatcherService>().Watch(new WatchFolder { Path = root });

        t.WriteWav("watched/a.wav", 4);
        File.Delete(deleted.FilePath);
        Directory.Delete(Path.GetDirectoryName(inSub.FilePath)!, recursive: true);

        // The watcher reacts asynchronously, so the test polls until the stored hash changes
        // before asserting its exact value.
        await AssetRows.WaitUntilAsync(async () => (await t.RowsAsync()).Single(r => r.FilePath == changed).FileHash != oldHash);
        Assert.Equal(await FileHashService.ComputeHashAsync(changed), (await t.RowsAsync()).Single(r => r.FilePath == changed).FileHash);
        lock (missing) Assert.Contains(deleted.FilePath, missing);
        // The asset in the deleted subfolder loses its row, while the single deleted file is
        // checked only through the event.
        Assert.DoesNotContain(await t.RowsAsync(), r => r.Id == inSub.Id);
    }

    [Fact]
    public void SettingsDialog_LoadsEditsAndSavesExternalApps()
    {
        using var t = new TestServices();
        var settings = t.Get<SettingsService>();
        settings.SaveSettings(new AppSettings
        {
            DefaultScanFolder = "/media", RecursiveScan = false, ThumbnailSize = 200, MaxConcurrency = 2, ThemeName = "Dark",
            ExcludedFilePaths = ["/x.wav"], ExternalApps = [new ExternalApp { Name = "A", ExecutablePath = "a.exe" }]
        });
        var vm = t.Get<SettingsViewModel>();
        var closed = false;
        vm.CloseRequested = () => closed = true;

        Assert.Equal(("/media", false, 200.0, 2), (vm.DefaultScanFolder, vm.RecursiveScan, vm.ThumbnailSize, vm.MaxConcurrency));
        Assert.Equal("A", Assert.Single(vm.ExternalApps).Name);
        // Of three attempts, the blank name and the blank path are rejected and only B with b.exe
        // is added. Removing the first app, A, then leaves B alone.
        foreach (var (name, path) in new[] { (" ", "b.exe"), ("B", " "), ("B", "b.exe") })
        {
            (vm.NewAppName, vm.NewAppPath) = (name, path);
            vm.AddExternalAppCommand.Execute(null);
        }
        vm.RemoveExternalAppCommand.Execute(vm.ExternalApps[0]);
        (vm.RecursiveScan, vm.MaxConcurrency) = (true, 8);
        // Saving keeps values the dialog never edits, such as the theme and excluded paths, and
        // asks the view to close through CloseRequested.
        vm.SaveCommand.Execute(null);

        var saved = settings.LoadSettings();
        var app = Assert.Single(saved.ExternalApps);
        Assert.Equal(("B", "b.exe"), (app.Name, app.ExecutablePath));
        Assert.Equal((true, 8, "Dark"), (saved.RecursiveScan, saved.MaxConcurrency, saved.ThemeName));
        Assert.Equal(["/x.wav"], saved.ExcludedFilePaths);
        Assert.True(closed);
    }
}
