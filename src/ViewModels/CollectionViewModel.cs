/*
 * Keeps the collection list and the assets of the selected collection in step with
 * CollectionService so views can bind to them. Selecting a collection runs RefreshAssetsAsync,
 * which clears CollectionAssets and refills it from either the smart or the plain query. The
 * create, rename, delete, add and remove commands first write through the service and then patch
 * the in-memory lists and selection. Smart collections are created from a SmartCollectionFilter
 * copied from the AssetBrowserViewModel's current search state. Choosing an asset inside a
 * collection is forwarded to PreviewViewModel, and LoadAsync must run before the collection list
 * shows anything.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Models;
using MaterialManager.Services;

namespace MaterialManager.ViewModels;

/// <summary>
/// コレクション一覧・コレクション内アセット・作成/削除コマンドを保持する ViewModel。
/// </summary>
public partial class CollectionViewModel : ViewModelBase
{
    // ── 多言語ヘルパー ───────────────────────────────────────────────────
    private static string L(string key, string fallback = "")
        => Application.Current.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// These are injected once and held for the view model's lifetime; _assetBrowser supplies the
    /// current search state and selected asset, and _preview receives preview and play requests.
    /// </summary>
    private readonly CollectionService _collectionService;
    private readonly AssetBrowserViewModel _assetBrowser;
    private readonly PreviewViewModel _preview;
    private readonly LogService _log;

    /// <summary>ツリーと表示がバインドするコレクション一覧。</summary>
    public ObservableCollection<Collection> Collections { get; } = new();

    /// <summary>選択中コレクションのアセット一覧（グリッド表示用）。</summary>
    public ObservableCollection<Asset> CollectionAssets { get; } = new();

    /// <summary>
    /// Assigning this generated property runs the partial change hook below, so each command that
    /// sets it also reloads CollectionAssets.
    /// </summary>
    [ObservableProperty] private Collection? _selectedCollection;
    [ObservableProperty] private Asset? _selectedCollectionAsset;

    public CollectionViewModel(
        CollectionService collectionService,
        AssetBrowserViewModel assetBrowser,
        PreviewViewModel preview,
        LogService log)
    {
        _collectionService = collectionService;
        _assetBrowser = assetBrowser;
        _preview = preview;
        _log = log;
    }

    // 選択が変わったら CollectionAssets を更新（通常／スマート判定）。失敗はアプリのエラー表示へ
    async partial void OnSelectedCollectionChanged(Collection? value) => await RefreshAssetsAsync(value);

    // コレクション内アセットの選択でプレビューを更新
    partial void OnSelectedCollectionAssetChanged(Asset? value) => _preview.ShowPreview(value);

    /// <summary>コレクション内アセットを再生する。選択中の1件のみ対象。</summary>
    [RelayCommand]
    private void PlayCollectionAsset()
    {
        if (SelectedCollectionAsset is null) return;
        _preview.ShowPreviewAndPlay(SelectedCollectionAsset);
    }

    // ── データ読み込み ────────────────────────────────────────────────────

    /// <summary>
    /// 指定コレクションのアセットを CollectionAssets に読み込む。
    /// </summary>
    private async Task RefreshAssetsAsync(Collection? collection)
    {
        // The grid is emptied before the null check and before any await, so deselecting empties
        // it and the previous collection's assets do not stay visible while the query runs.
        CollectionAssets.Clear();
        if (collection is null) return;

        List<Asset> assets;
        // The IsSmartCollection flag picks which service query supplies the list; both queries are
        // keyed by collection.Id.
        if (collection.IsSmartCollection)
            assets = await _collectionService.GetSmartCollectionAssetsAsync(collection.Id);
        else
            assets = await _collectionService.GetCollectionAssetsAsync(collection.Id);

        // 読み込み中に別のコレクションが選ばれたら、そちらの読み込みに任せる
        if (collection != SelectedCollection) return;
        // This line is reached only if the collection is still selected: if A is chosen and then B
        // while A's query is pending, A's results are dropped here and B's own refresh fills the
        // list.
        foreach (var a in assets) CollectionAssets.Add(a);
    }

    /// <summary>
    /// 起動時にコレクション一覧を読み込む。
    /// </summary>
    public async Task LoadAsync()
    {
        // The service call finishes before Clear, so the old entries stay visible until the new
        // set is ready.
        var all = await _collectionService.GetAllCollectionsAsync();
        Collections.Clear();
        foreach (var c in all) Collections.Add(c);
    }

    // ── コレクション作成 ─────────────────────────────────────────────────

    /// <summary>
    /// InputBox でコレクション名を入力させて通常コレクションを作成する。
    /// Cancel またはキャンセルすると何もしない。
    /// </summary>
    [RelayCommand]
    private async Task CreateCollection()
    {
        // InputBox returns an empty string on cancel, which the blank check below treats the same
        // as a whitespace-only name.
        var name = Microsoft.VisualBasic.Interaction.InputBox(L("CP.InputBox.CreatePrompt", "コレクション名を入力してください"), L("CP.InputBox.CreateTitle", "コレクション作成"), L("CP.InputBox.CreateDefault", "新しいコレクション"));
        if (string.IsNullOrWhiteSpace(name)) return;

        var created = await _collectionService.CreateCollectionAsync(name);
        // Adding and then selecting the new collection triggers the change hook, which loads its
        // assets.
        Collections.Add(created);
        SelectedCollection = created;
        _log.Info($"コレクション作成: 「{name}」");
    }

    // ── スマートコレクション作成 / 更新 ─────────────────────────────────

    /// <summary>
    /// AssetBrowserViewModel の現在条件（キーワード + 種別 + タグ + お気に入り）を読み取り、
    /// InputBox でコレクション名を入力してスマートコレクションを作成する。
    /// Cancel またはキャンセルすると何もしない。
    /// </summary>
    [RelayCommand]
    private async Task CreateSmartCollection()
    {
        // 現在の検索・フィルタ条件を組み立てる
        var filter = new SmartCollectionFilter
        {
            SearchText      = _assetBrowser.SearchText,
            TypeFilter      = _assetBrowser.SelectedTypeFilter,
            FavoritesOnly   = _assetBrowser.ShowFavoritesOnly,
            TagIds          = _assetBrowser.SelectedTagIds.ToList()
        };

        // デフォルト名: 最初に意味のある条件から生成
        var defaultName = BuildSmartCollectionName(filter);
        var name = Microsoft.VisualBasic.Interaction.InputBox(L("CP.InputBox.SmartPrompt", "スマートコレクション名を入力してください"), L("CP.InputBox.SmartTitle", "スマートコレクション作成"), defaultName);
        if (string.IsNullOrWhiteSpace(name)) return;

        // The filter is stored together with the name; ToList above made a separate tag id list,
        // so later tag selection changes in the browser do not alter it.
        var created = await _collectionService.CreateSmartCollectionAsync(name, filter);
        Collections.Add(created);
        SelectedCollection = created;
        _log.Info($"スマートコレクション作成: 「{name}」");
    }

    /// <summary>
    /// 選択中のスマートコレクションの条件を再評価し、一覧を更新する。
    /// </summary>
    [RelayCommand]
    private async Task RefreshSmartCollection()
    {
        // Comparing with true covers both a null selection and a plain collection, so neither
        // triggers a refresh.
        if (SelectedCollection?.IsSmartCollection != true) return;
        await RefreshAssetsAsync(SelectedCollection);
    }

    /// <summary>
    /// 条件からデフォルトのコレクション名を生成する。
    /// </summary>
    private static string BuildSmartCollectionName(SmartCollectionFilter filter)
    {
        // Conditions are checked in a fixed priority (search text, then favorites, then type, then
        // a generic name), and tags never affect the name; for example SearchText "drum" with
        // FavoritesOnly true yields "検索: drum" with the fallback format.
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
            return string.Format(L("CP.InputBox.SmartDefault.Search", "検索: {0}"), filter.SearchText);
        if (filter.FavoritesOnly)
            return L("CP.InputBox.SmartDefault.Favorites", "お気に入り");
        if (filter.TypeFilter.HasValue)
            return string.Format(L("CP.InputBox.SmartDefault.Type", "種別: {0}"), filter.TypeFilter.Value);
        return L("CP.InputBox.SmartDefault.Default", "スマートコレクション");
    }

    // ── コレクション削除 ─────────────────────────────────────────────────

    /// <summary>
    /// 選択中のコレクションを削除する。確認メッセージを出してから実行する。
    /// </summary>
    [RelayCommand]
    private async Task DeleteCollection()
    {
        if (SelectedCollection is null) return;

        // The selection is captured before the modal dialog and the await, so the same collection
        // is deleted in the service and removed from the list.
        var collection = SelectedCollection;
        var name = collection.Name;
        var result = MessageBox.Show(
            string.Format(
                L("CP.Msg.DeleteConfirm", "「{0}」を削除しますか？"), name),
            L("CP.Msg.DeleteTitle", "コレクション削除"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        await _collectionService.DeleteCollectionAsync(collection.Id);
        Collections.Remove(collection);
        // The selection is cleared only if it is still the deleted collection; assigning null runs
        // the change hook, which empties CollectionAssets.
        if (SelectedCollection == collection) SelectedCollection = null;
        _log.Info($"コレクション削除: 「{name}」");
    }

    // ── ドラッグ&ドロップへの追加 ───────────────────────────────────────

    /// <summary>
    /// アセットリストからコレクションツリーへドラッグされたアセットを追加する。
    /// </summary>
    public async Task DropAssetsToCollectionAsync(Collection targetCollection, IEnumerable<Asset> assets)
    {
        // Materializing once makes the count in the log match the assets that were iterated.
        var list = assets.ToList();
        // Each asset is added with its own awaited service call, one after another.
        foreach (var a in list)
            await _collectionService.AddAssetToCollectionAsync(targetCollection.Id, a.Id);

        // The comparison is by Id rather than by reference, so the grid reloads only when the drop
        // target is the collection being displayed.
        if (SelectedCollection?.Id == targetCollection.Id)
            await RefreshAssetsAsync(targetCollection);

        _log.Info($"コレクションへドロップ: 「{targetCollection.Name}」に {list.Count} 件追加");
    }

    // ── AssetBrowserViewModel からアセットをコレクションへ追加 ──────────

    /// <summary>
    /// AssetBrowserViewModel で選択中のアセットを、選択中のコレクションに追加する。
    /// </summary>
    [RelayCommand]
    private async Task AddAssetToCollection()
    {
        if (SelectedCollection is null || _assetBrowser.SelectedAsset is null) return;
        await _collectionService.AddAssetToCollectionAsync(SelectedCollection.Id, _assetBrowser.SelectedAsset.Id);
        // The grid is reloaded from the service rather than by appending the asset locally.
        await RefreshAssetsAsync(SelectedCollection);
        _log.Info($"コレクションに追加: 「{_assetBrowser.SelectedAsset.FileName}」→「{SelectedCollection.Name}」");
    }

    // ── コレクション名変更 ───────────────────────────────────────────────

    /// <summary>
    /// 選択中のコレクション名を InputBox で変更する。
    /// Cancel またはキャンセルすると何もしない。確定時は名称部分のみ更新（条件はそのまま）。
    /// </summary>
    [RelayCommand]
    private async Task RenameCollection()
    {
        if (SelectedCollection is null) return;

        // async メソッド完了後に SelectedCollection が null になっても UI 更新できるよう、
        // 参照先を事前に保持しておく
        var target = SelectedCollection;
        var oldName = target.Name;

        var name = Microsoft.VisualBasic.Interaction.InputBox(
            L("CP.InputBox.RenamePrompt", "新しい名前を入力してください"),
            L("CP.InputBox.RenameTitle", "コレクション名変更"),
            oldName);
        // A cancelled, blank or unchanged name makes no service call.
        if (string.IsNullOrWhiteSpace(name) || name == oldName) return;

        await _collectionService.RenameCollectionAsync(target.Id, name);

        // UI を強制更新（DB 保存済みなので、Collection クラスが ObservableObject でない場合でも確実に反映させる）
        target.Name = name;
        // Removing and reinserting at the same index raises collection change notifications, so
        // bound views redraw the item with its new name; reassigning the selection restores it if
        // the removal cleared it, and that assignment then reloads the assets.
        var idx = Collections.IndexOf(target);
        if (idx >= 0)
        {
            Collections.RemoveAt(idx);
            Collections.Insert(idx, target);
            SelectedCollection = target;
        }

        _log.Info($"コレクション名変更: 「{oldName}」→「{name}」");
    }

    // ── コレクションからアセットを除去 ──────────────────────────────────

    /// <summary>
    /// コレクション内で選択中のアセットを、このコレクションから除去する（削除はしない）。
    /// </summary>
    [RelayCommand]
    private async Task RemoveAssetFromCollection()
    {
        if (SelectedCollection is null || SelectedCollectionAsset is null) return;

        var asset = SelectedCollectionAsset;
        // Names are copied before the await, so the log line uses the values from when the command
        // started.
        var fileName = asset.FileName;
        var collectionName = SelectedCollection.Name;

        await _collectionService.RemoveAssetFromCollectionAsync(
            SelectedCollection.Id, asset.Id);
        // The asset is removed from the local list directly instead of re-querying; clearing
        // SelectedCollectionAsset then passes null to the preview.
        CollectionAssets.Remove(asset);
        SelectedCollectionAsset = null;

        _log.Info($"コレクションから除去: 「{fileName}」←「{collectionName}」");
    }
}
