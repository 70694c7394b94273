/*
 * Tests relinking missing assets by content hash, volume normalisation with child-asset
 * registration, the duplicate manager's keep-and-delete flow, and rehashing a rewritten file.
 * Files come from WriteWav, where different seeds give contents with different hashes, as these
 * checks rely on. Rows come from AddRowAsync, optionally with a hash and a registration time.
 * FileHashService.ComputeHashAsync supplies the expected hashes.
 */
using MaterialManager.Models;
using MaterialManager.Services;
using MaterialManager.ViewModels;

namespace MaterialManager.Tests;

public class MediaAndDuplicateTests
{
    [Fact]
    public async Task RelinkByHash_FindsMovedFilesByContent()
    {
        using var t = new TestServices();
        var assets = new List<Asset>();
        foreach (var seed in new[] { 1, 2, 3 })
        {
            var path = t.WriteWav($"old/{seed}.wav", seed);
            var asset = await t.AddRowAsync(path, await FileHashService.ComputeHashAsync(path));
            asset.IsFileMissing = true;
            asset.FileHash = null; // as the browser's objects: the hash is in the row only
            assets.Add(asset);
        }
        // Parent is the search folder itself. One moved file sits in sub, so the search must look
        // into subfolders.
        var search = Directory.CreateDirectory(Path.Combine(t.Folder, "search", "sub")).Parent!.FullName;
        string[] expected = [Path.Combine(search, "one.wav"), Path.Combine(search, "sub", "two.wav"), assets[2].FilePath];
        File.Move(assets[0].FilePath, expected[0]);
        File.Move(assets[1].FilePath, expected[1]);
        // The third file is deleted, not moved, so it stays missing under its old path; other.wav
        // matches no missing hash.
        File.Delete(assets[2].FilePath);
        t.WriteWav("search/other.wav", 9);

        var count = await t.Get<AssetScannerService>().RelinkMissingByHashAsync(assets, search);

        // Two of three are relinked. Both the objects passed in and their rows now carry the new
        // paths, and the row's FileName follows the new name.
        Assert.Equal(2, count);
        Assert.Equal(expected, assets.Select(a => a.FilePath));
        Assert.Equal([false, false, true], assets.Select(a => a.IsFileMissing));
        var rows = await t.RowsAsync();
        Assert.Equal(expected, assets.Select(a => rows.Single(r => r.Id == a.Id).FilePath));
        Assert.Equal("two.wav", rows.Single(r => r.Id == assets[1].Id).FileName);
    }

    [Fact]
    public async Task RelinkByHash_CopesWithTwoMissingCopiesOfOneFile()
    {
        using var t = new TestServices();
        var path = t.WriteWav("old/a.wav", 1);
        var hash = await FileHashService.ComputeHashAsync(path);
        List<Asset> assets = [await t.AddRowAsync(path, hash), await t.AddRowAsync(Path.Combine(t.Folder, "old", "copy.wav"), hash)];
        var moved = Path.Combine(Directory.CreateDirectory(Path.Combine(t.Folder, "search")).FullName, "a.wav");
        File.Move(path, moved);

        var count = await t.Get<AssetScannerService>().RelinkMissingByHashAsync(assets, Path.GetDirectoryName(moved)!);

        // Both rows carry one hash but only one file exists, so either one or both may be relinked
        // to it. The count just has to match the objects actually moved.
        Assert.InRange(count, 1, 2);
        Assert.Equal(count, assets.Count(a => a.FilePath == moved));
    }

    [Fact]
    public async Task NormaliseVolume_WritesLouderCopyRegisteredAsChild()
    {
        using var t = new TestServices();
        // A sine of amplitude 0.3 plus one 0.5 spike gives a peak of 0.5, so normalising to 0.98
        // needs 20·log10(0.98/0.5) ≈ 5.85 dB.
        var samples = Enumerable.Range(0, 800).Select(i => (float)Math.Sin(i * 0.05) * 0.3f).ToArray();
        samples[400] = 0.5f;
        var path = t.WriteWav("a.wav", samples);
        var volume = t.Get<VolumeAdjustService>();

        var gain = await volume.ComputeNormalizeGainDbAsync(path);
        var louder = await volume.AdjustAudioVolumeAsync(path, gain);

        Assert.Equal(20 * MathF.Log10(0.98f / 0.5f), gain, 0.01f);
        Assert.True(File.Exists(louder));
        Assert.Equal(Path.GetDirectoryName(path), Path.GetDirectoryName(louder));
        Assert.Equal(0f, await volume.ComputeNormalizeGainDbAsync(louder!), 0.05f); // its peak is now 0.98

        var parent = await t.AddRowAsync(path);
        var other = await t.AddRowAsync(t.WriteWav("other.wav", 2));
        var scanner = t.Get<AssetScannerService>();
        var child = await scanner.AddChildAssetAsync(louder!, parent.Id, gain);
        // Passing an existing row's path sets that row's parent and gain instead of inserting, so
        // the table stays at three rows.
        await scanner.AddChildAssetAsync(other.FilePath, parent.Id, 3f);
        await scanner.AddChildAssetAsync(louder!, other.Id, 1f); // has a parent already: unchanged

        var rows = await t.RowsAsync();
        Assert.Equal(3, rows.Count);
        var childRow = rows.Single(r => r.FilePath == louder);
        Assert.Equal(child!.Id, childRow.Id);
        Assert.Equal(((Guid?)parent.Id, (float?)gain), (childRow.ParentAssetId, childRow.VolumeGainDb));
        var otherRow = rows.Single(r => r.Id == other.Id);
        Assert.Equal(((Guid?)parent.Id, (float?)3f), (otherRow.ParentAssetId, otherRow.VolumeGainDb));
    }

    [Fact]
    public async Task DuplicateManager_FindsCopiesAndDeletesTheOnesNotKept()
    {
        using var t = new TestServices();
        var a = t.WriteWav("a.wav", 1);
        var b = Path.Combine(t.Folder, "b.wav");
        File.Copy(a, b);
        var c = t.WriteWav("c.wav", 2);
        var start = DateTime.UtcNow;
        foreach (var (p, i) in new[] { a, b, c }.Select((p, i) => (p, i)))
            await t.AddRowAsync(p, registeredAt: start.AddSeconds(i));
        var vm = t.Get<DuplicateManagerViewModel>();

        // The rows were added without a hash argument, so hashes are computed before scanning.
        await vm.RecalculateHashesCommand.ExecuteAsync(null);
        await vm.ScanDuplicatesCommand.ExecuteAsync(null);
        var group = Assert.Single(vm.DuplicateGroups);
        Assert.Equal([(a, true), (b, false)], group.Items.Select(i => (i.Asset.FilePath, i.IsKept)));
        // LibraryOnly removes b's row but leaves its file on disk, and the resolved group
        // disappears.
        vm.DeleteMode = DeleteModeEnum.LibraryOnly;
        await vm.DeleteDuplicatesCommand.ExecuteAsync(null);

        Assert.Equal([a, c], (await t.RowsAsync()).Select(r => r.FilePath).Order());
        Assert.True(File.Exists(b));
        Assert.Empty(vm.DuplicateGroups);

        var d = Path.Combine(t.Folder, "d.wav");
        File.Copy(c, d);
        await t.AddRowAsync(d, registeredAt: start.AddSeconds(3));
        // d gets its hash here. The /proc/version row is added afterwards with c's hash, so this
        // pass cannot replace that hash with one read from the file.
        await vm.RecalculateHashesCommand.ExecuteAsync(null);
        const string denied = "/proc/version"; // a file that even root may not delete
        // Registered a second before the rest, the denied row comes first in the group and would
        // be kept by default; SetKept moves the choice to d.
        await t.AddRowAsync(denied, (await t.RowsAsync()).Single(r => r.FilePath == c).FileHash, start.AddSeconds(-1));
        await vm.ScanDuplicatesCommand.ExecuteAsync(null);
        group = Assert.Single(vm.DuplicateGroups);
        Assert.Equal([denied, c, d], group.Items.Select(i => i.Asset.FilePath));
        group.SetKept(group.Items[2]);
        vm.DeleteMode = DeleteModeEnum.Disk;
        await vm.DeleteDuplicatesCommand.ExecuteAsync(null); // the access error skips that file alone

        // c is gone from disk and library. The denied row remains and still shares a hash with d,
        // so one group is left, and the status opens with the one deletion.
        Assert.Equal([denied, a, d], (await t.RowsAsync()).Select(r => r.FilePath).Order());
        Assert.False(File.Exists(c));
        Assert.True(File.Exists(d));
        Assert.StartsWith("1 件削除。1 件は", vm.StatusText);
        Assert.Single(vm.DuplicateGroups);
    }

    [Fact]
    public async Task RecomputeHash_StoresTheRewrittenContentsHash()
    {
        using var t = new TestServices();
        var path = t.WriteWav("a.wav", 1);
        var oldHash = await FileHashService.ComputeHashAsync(path);
        await t.AddRowAsync(path, oldHash);
        t.WriteWav("a.wav", 2);

        // The row still holds the first content's hash, and recomputing must replace it with the
        // hash of the rewritten file.
        await t.Get<FileHashService>().RecomputeHashAsync(path);

        var stored = Assert.Single(await t.RowsAsync()).FileHash;
        Assert.NotEqual(oldHash, stored);
        Assert.Equal(await FileHashService.ComputeHashAsync(path), stored);
    }
}
