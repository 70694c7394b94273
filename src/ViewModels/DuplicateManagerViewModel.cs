/*
 * Drives a duplicate-file screen: it asks the hash service for groups of assets sharing a file
 * hash, wraps each group for display, and deletes every item not marked as kept. Scanning, hash
 * recalculation and deletion each set IsBusy for their whole run and clear it in a finally block,
 * and the IsBusy change handler re-evaluates all three commands, so only one runs at a time. A
 * scan only sees hashes already stored, so recalculation has to run first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Services;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace MaterialManager.ViewModels;

public partial class DuplicateManagerViewModel : ObservableObject
{
    private readonly FileHashService           _hashService;
    private readonly AssetScannerService       _scannerService;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    /// <summary>
    /// The list shown to the user, rebuilt by LoadDuplicateGroupsAsync after a scan and after a
    /// deletion.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DuplicateGroup> _duplicateGroups = new();

    // ---- 進捗表示用プロパティ ----
    [ObservableProperty] private bool   _isBusy        = false;
    [ObservableProperty] private string _statusText    = "「重複を探す」を押して開始してください。";
    [ObservableProperty] private int    _progressValue = 0;
    [ObservableProperty] private int    _progressMax   = 1;
    [ObservableProperty] private DeleteModeEnum _deleteMode;
    /// <summary>
    /// Computed rather than stored, so its change notification is raised by hand from the IsBusy
    /// and ProgressMax change handlers.
    /// </summary>
    public  bool IsProgressIndeterminate => IsBusy && ProgressMax <= 1;

    public DuplicateManagerViewModel(
        FileHashService           hashService,
        AssetScannerService       scannerService,
        IDbContextFactory<AppDbContext> dbFactory)
    {
        _hashService     = hashService;
        _scannerService  = scannerService;
        _dbFactory       = dbFactory;
    }

    // ---- 重複検索 ----
    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task ScanDuplicatesAsync()
    {
        IsBusy     = true;
        StatusText = "重複を検索中...";
        DuplicateGroups.Clear();

        try
        {
            await LoadDuplicateGroupsAsync();

            if (DuplicateGroups.Count == 0)
            {
                // ハッシュ未計算の可能性をチェック
                using var db = await _dbFactory.CreateDbContextAsync();
                // An empty result alone can't tell "no duplicates" from "no hashes stored yet", so
                // checking for any stored hash picks which message to show.
                bool hasHashes = await db.Assets.AnyAsync(a => a.FileHash != null);
                StatusText = hasHashes
                    ? "重複するファイルは見つかりませんでした。"
                    : "ハッシュが未計算です。「ハッシュ再計算」を実行してから再度お試しください。";
            }
            else
            {
                StatusText = $"{DuplicateGroups.Count} 件の重複グループが見つかりました。";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadDuplicateGroupsAsync()
    {
        var groups = await _hashService.FindDuplicatesAsync();
        DuplicateGroups.Clear();
        foreach (var group in groups)
        {
            // The first item's hash labels the whole group, so each group must have at least one
            // item with a non-null hash.
            DuplicateGroups.Add(new DuplicateGroup(group[0].FileHash!, group));
        }
    }

    // ---- ハッシュ再計算 ----
    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task RecalculateHashesAsync(CancellationToken ct)
    {
        IsBusy        = true;
        ProgressValue = 0;
        ProgressMax   = 1; // 件数取得中はインディターミネート
        StatusText    = "ハッシュを再計算中...";

        try
        {
            // Progress<T> posts each report to the context it was created on, so these updates
            // reach the UI thread, and a total of 0 maps to a maximum of 1, which keeps the bar
            // indeterminate.
            var progress = new Progress<(int current, int total)>(p =>
            {
                ProgressMax = p.total == 0 ? 1 : p.total;
                ProgressValue = p.current;
                StatusText = $"再計算中 {p.current} / {p.total}";
            });

            // The token comes from the generated async command, which can cancel it.
            await _hashService.ComputeAllHashesAsync(progress, ct);
            StatusText = "再計算が完了しました。「重複を探す」を実行してください。";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- 重複削除（非保持分を削除） ----
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteDuplicatesAsync()
    {
        // Collects the unkept items across all groups, so a group of three with one kept
        // contributes two assets.
        var toDelete = DuplicateGroups
            .SelectMany(g => g.Items)
            .Where(i => !i.IsKept)
            .Select(i => i.Asset)
            .ToList();

        if (toDelete.Count == 0)
        {
            StatusText = "削除対象がありません。";
            return;
        }

        IsBusy        = true;
        ProgressMax   = toDelete.Count;
        ProgressValue = 0;

        var locked = new List<string>();
        try
        {
            for (int i = 0; i < toDelete.Count; i++)
            {
                var asset = toDelete[i];
                StatusText = $"削除中 {i + 1} / {toDelete.Count}: {Path.GetFileName(asset.FilePath)}";
                ProgressValue = i + 1;
                // In disk mode the file is deleted first, while in any other mode, or when the
                // file is already gone, only the database record is removed.
                if (DeleteMode == DeleteModeEnum.Disk && File.Exists(asset.FilePath))
                {
                    try
                    {
                        File.Delete(asset.FilePath);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Adobe 等でファイルが開かれている・読み取り専用・アクセス拒否の場合はスキップ（DB も削除しない）
                        locked.Add(Path.GetFileName(asset.FilePath));
                        // Skipping here keeps the record of a file that is still on disk.
                        continue;
                    }
                }
                await _scannerService.RemoveAssetAsync(asset.FilePath);
            }

            // Only skipped files go uncounted, so 5 targets with 2 locked report 3 deleted.
            int deleted = toDelete.Count - locked.Count;
            StatusText = locked.Count > 0
                ? $"{deleted} 件削除。{locked.Count} 件はファイルを削除できない（使用中・アクセス拒否）ためスキップしました。"
                : $"{deleted} 件を削除しました。";

            // Reloads the groups from the hash service so the list reflects the removed records.
            await LoadDuplicateGroupsAsync();
        }
        finally
        {
            // Returns the bar to its idle state of maximum 1 and value 0.
            ProgressMax = 1;
            ProgressValue = 0;
            IsBusy = false;
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        ScanDuplicatesCommand.NotifyCanExecuteChanged();
        RecalculateHashesCommand.NotifyCanExecuteChanged();
        DeleteDuplicatesCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }

    partial void OnProgressMaxChanged(int value)
    {
        OnPropertyChanged(nameof(IsProgressIndeterminate));
    }

    private bool IsNotBusy   => !IsBusy;
    /// <summary>
    /// Deletion is offered only when groups are listed and no other operation is running.
    /// </summary>
    private bool CanDelete   => !IsBusy && DuplicateGroups.Count > 0;
}
