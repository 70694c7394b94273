/*
 * Keeps the asset library in step with watched folders by turning FileSystemWatcher events into
 * scanner and hash-service calls. Creations, renames and content changes go through a keyed
 * debounce, so a burst of events on one path triggers a single call once things settle. Deletions
 * run straight away. The watchers and pending debounce tokens are held here until Unwatch or
 * Dispose tears them down.
 */
using System.Collections.Concurrent;
using System.IO;
using MaterialManager.Models;

namespace MaterialManager.Services;

// ファイル/ディレクトリを監視し、作成(Created)・削除(Deleted)・リネーム(Renamed)・変更(Changed)を検知してライブラリに自動反映する
public class FolderWatcherService : IDisposable
{
    private readonly AssetScannerService _scanner;
    private readonly FileHashService _hashService;
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Keys are an event kind plus a full path, compared without regard to case.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounceTokens = new(StringComparer.OrdinalIgnoreCase);

    public FolderWatcherService(AssetScannerService scanner, FileHashService hashService)
    {
        _scanner    = scanner;
        _hashService = hashService;
    }

    public void Watch(WatchFolder watchFolder)
    {
        if (!Directory.Exists(watchFolder.Path)) return;
        // The path comparison is exact and case-sensitive, so only the same string counts as
        // already watched.
        if (_watchers.Any(w => w.Path == watchFolder.Path)) return;

        var watcher = new FileSystemWatcher(watchFolder.Path)
        {
            IncludeSubdirectories = watchFolder.IsRecursive,
            // ディレクトリ削除/移動・ファイル作成/削除・リネーム・変更を捕捉
            // ※ NotifyFilter.DirectoryName を入れないとディレクトリの削除/移動/新規作成イベントが発火しない
            NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.DirectoryName
                         | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        watcher.Created += (_, e) =>
        {
            _ = DebounceAsync("create:" + e.FullPath,
                () => _scanner.AddAssetIfNewAsync(e.FullPath),
                TimeSpan.FromMilliseconds(1000));
        };

        watcher.Deleted += (_, e) =>
        {
            _ = HandleDeletedAsync(e.FullPath);
        };

        watcher.Renamed += (_, e) =>
        {
            // The old path is removed at once. The new one reuses the "create:" key, so a Created
            // and a Renamed for the same path collapse into one add.
            _ = _scanner.RemoveAssetAsync(e.OldFullPath);
            _ = DebounceAsync("create:" + e.FullPath,
                () => _scanner.AddAssetIfNewAsync(e.FullPath),
                TimeSpan.FromMilliseconds(500));
        };

        // ファイル内容が変更されたらハッシュを再計算（書き込み完了まで待つため少し遅延）
        watcher.Changed += (_, e) =>
        {
            // Each further write within three seconds restarts the wait, so the hash is recomputed
            // once after writing stops.
            _ = DebounceAsync("change:" + e.FullPath,
                () => _hashService.RecomputeHashAsync(e.FullPath),
                TimeSpan.FromSeconds(3));
        };

        _watchers.Add(watcher);
    }

    // ファイルの削除／アプリ管理フォルダの削除・移動を同時に処理する。
    private async Task HandleDeletedAsync(string path)
    {
        // Both calls run because a deleted path may have been a file or a folder, and it can no
        // longer be checked.
        await _scanner.NotifyFileMissingAsync(path);
        await _scanner.RemoveAssetsByFolderAsync(path);
    }

    /// <summary>指定キーの前回イベントをキャンセルし、delay 後に action を実行する。</summary>
    private async Task DebounceAsync(string key, Func<Task> action, TimeSpan delay)
    {
        // For example, an event at 0 ms stores token A, and a second at 200 ms cancels A. A's
        // delay then throws and is swallowed, so only the later action runs.
        if (_debounceTokens.TryRemove(key, out var prev))
        {
            prev.Cancel();
            prev.Dispose();
        }
        var cts = new CancellationTokenSource();
        _debounceTokens[key] = cts;
        try
        {
            await Task.Delay(delay, cts.Token);
            // This removes the entry only if it still maps to this token.
            _debounceTokens.TryRemove(KeyValuePair.Create(key, cts)); // a newer event's token stays
            cts.Dispose();
            await action();
        }
        catch (OperationCanceledException) { }
    }

    public void Unwatch(string path)
    {
        var watcher = _watchers.FirstOrDefault(w => w.Path == path);
        if (watcher == null) return;
        watcher.EnableRaisingEvents = false;
        watcher.Dispose();
        _watchers.Remove(watcher);
    }

    public void Dispose()
    {
        // Cancelling pending tokens stops any queued debounced actions from running after
        // disposal.
        foreach (var cts in _debounceTokens.Values) { cts.Cancel(); cts.Dispose(); }
        _debounceTokens.Clear();
        foreach (var watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _watchers.Clear();
    }
}
