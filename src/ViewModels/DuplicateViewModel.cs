/*
 * Groups assets that share a hash for a duplicate review view, with a keep flag on each asset.
 * DuplicateGroup creates one DuplicateAssetItem per asset and marks only the first as kept. It
 * listens to every item's changes so that its Summary, the total size of non-kept items, is
 * renotified. SetKept leaves exactly the chosen item kept.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialManager.Models;

namespace MaterialManager.ViewModels;

/// <summary>
/// 重複検知結果の1件をビューにバインドするラッパー。
/// 「残す/削除」のチェック状態を保持する。
/// </summary>
public partial class DuplicateAssetItem : ObservableObject
{
    /// <summary>対象アセット。</summary>
    public Asset Asset { get; }

    /// <summary>「残す」対象かどうか。</summary>
    [ObservableProperty]
    private bool _isKept;

    /// <summary>同一ハッシュグループを識別するID（短縮値）。</summary>
    public string GroupId { get; }

    /// <summary>表示用: ファイルサイズ。</summary>
    public string DisplaySize => FormatSize(Asset.FileSize);

    /// <summary>表示用: ファイルパス。</summary>
    public string ShortPath => Asset.FilePath;

    /// <summary>
    /// isKept is written to the backing field, so no change notification fires during construction.
    /// </summary>
    public DuplicateAssetItem(Asset asset, bool isKept, string groupId)
    {
        Asset     = asset;
        _isKept   = isKept;
        GroupId   = groupId;
    }

    // ── ヘルパー ─────────────────────────────────────────────────────────
    private static string FormatSize(long bytes) =>
        bytes >= 1_073_741_824 ? $"{bytes / 1_073_741_824.0:F1} GB" :
        bytes >= 1_048_576     ? $"{bytes / 1_048_576.0:F1} MB"         :
        bytes >= 1_024         ? $"{bytes / 1_024.0:F1} KB"             :
                                 $"{bytes} B";
}

/// <summary>
/// 同一ハッシュで重複しているアセットのグループ。
/// </summary>
public class DuplicateGroup : ObservableObject
{
    /// <summary>ハッシュ値（短縮表示用）。</summary>
    public string HashShort { get; }

    /// <summary>グループ内アセットのリスト。</summary>
    public ObservableCollection<DuplicateAssetItem> Items { get; }

    /// <summary>件数と削減可能量（「残す」以外のファイルサイズ合計）の表示。</summary>
    public string Summary => $"{Items.Count} 件 / 削減可能: {FormatSize(Items.Where(i => !i.IsKept).Sum(i => i.Asset.FileSize))}";

    public DuplicateGroup(string hash, List<Asset> assets)
    {
        // The short hash and each item's GroupId are both the first eight characters of the hash;
        // a hash shorter than eight characters throws ArgumentOutOfRangeException.
        HashShort = hash[..8];
        // For example, three assets of 1,048,576 bytes give the first one isKept true and the
        // others false, so Summary shows "3 件 / 削減可能: 2.0 MB".
        Items = new ObservableCollection<DuplicateAssetItem>(
            assets.Select((a, i) => new DuplicateAssetItem(a, isKept: i == 0, groupId: hash[..8])));

        // アイテムのプロパティ変化で Summary を再通知する
        foreach (var item in Items)
            item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// 指定アイテムを「残す」にして、他を「削除」にする（インスタンス1つだけ残す）。
    /// </summary>
    public void SetKept(DuplicateAssetItem kept)
    {
        // Each generated setter raises PropertyChanged only when the value actually changes, so
        // Summary is renotified once per item whose flag flips.
        foreach (var item in Items)
            item.IsKept = item == kept;
    }

    // ── ヘルパー ─────────────────────────────────────────────────────────
    private static string FormatSize(long bytes) =>
        bytes >= 1_073_741_824 ? $"{bytes / 1_073_741_824.0:F1} GB" :
        bytes >= 1_048_576     ? $"{bytes / 1_048_576.0:F1} MB"         :
        bytes >= 1_024         ? $"{bytes / 1_024.0:F1} KB"             :
                                 $"{bytes} B";
}
