/*
 * Drives the project pane of the library window. It keeps the project list and the selected
 * project's assets in two observable collections, and turns each user command into project or
 * export service calls followed by a log entry and, for exports, a message box. Selecting a
 * project reloads its assets through the generated change hook, and selecting one of those assets
 * sends it to the shared preview. Assets arrive either from the asset browser's current selection
 * or from a drag-and-drop list. Every export reads the loaded ProjectAssets collection, not the
 * service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Helpers;
using MaterialManager.Models;
using MaterialManager.Services;

namespace MaterialManager.ViewModels;

public partial class ProjectViewModel : ViewModelBase
{
    private readonly ProjectService _projectService;
    private readonly ExportService _exportService;
    private readonly AssetBrowserViewModel _assetBrowser;
    private readonly PreviewViewModel _preview;
    private readonly LogService _log;

    /// <summary>
    /// Looks the key up in the application resources and returns the fallback when the key is
    /// missing or its value is not a string, so prompts still show text without a resource entry.
    /// </summary>
    private static string L(string key, string fallback = "") =>
        App.Current.TryFindResource(key) as string ?? fallback;

    public ObservableCollection<Project> Projects { get; } = new();
    public ObservableCollection<Asset> ProjectAssets { get; } = new();

    [ObservableProperty] private Project? _selectedProject;
    [ObservableProperty] private Asset? _selectedProjectAsset;

    public ProjectViewModel(
        ProjectService projectService,
        ExportService exportService,
        AssetBrowserViewModel assetBrowser,
        PreviewViewModel preview,
        LogService log)
    {
        _projectService = projectService;
        _exportService = exportService;
        _assetBrowser = assetBrowser;
        _preview = preview;
        _log = log;
    }

    /// <summary>
    /// The service result is awaited before clearing, so the old list stays on screen until the new
    /// one is ready, and repeated calls replace the list rather than adding duplicates.
    /// </summary>
    public async Task LoadAsync()
    {
        var projects = await _projectService.GetAllProjectsAsync();
        Projects.Clear();
        foreach (var project in projects) Projects.Add(project);
    }

    [RelayCommand]
    private void PlayProjectAsset()
    {
        // With no asset selected, this does nothing; otherwise the preview both shows and plays
        // the asset, while plain selection only shows it.
        if (SelectedProjectAsset == null) return;
        _preview.ShowPreviewAndPlay(SelectedProjectAsset);
    }

    private async Task RefreshProjectAssetsAsync()
    {
        // Clearing comes before the null check, so deselecting a project always leaves the asset
        // list empty.
        ProjectAssets.Clear();
        var project = SelectedProject;
        if (project == null) return;

        var assets = await _projectService.GetProjectAssetsAsync(project.Id);
        // Another project selected meanwhile has cleared the list and fills it with its own assets.
        if (SelectedProject != project) return;
        foreach (var asset in assets) ProjectAssets.Add(asset);
    }

    [RelayCommand]
    private async Task CreateProjectAsync()
    {
        var name = Microsoft.VisualBasic.Interaction.InputBox(
            L("PR.InputBox.CreatePrompt", "プロジェクト名を入力してください"),
            L("PR.InputBox.CreateTitle", "プロジェクト作成"), "");
        // InputBox returns an empty string on cancel, so both cancel and a blank name end here
        // without creating anything.
        if (string.IsNullOrWhiteSpace(name)) return;

        var project = await _projectService.CreateProjectAsync(name, null);
        Projects.Add(project);
        // Setting the selection runs OnSelectedProjectChanged, which loads the new project's
        // assets.
        SelectedProject = project;
        _log.Info($"プロジェクト作成: 「{name}」");
    }

    [RelayCommand]
    private async Task DeleteProjectAsync()
    {
        if (SelectedProject == null) return;
        var name = SelectedProject.Name;
        var result = System.Windows.MessageBox.Show(
            string.Format(L("PR.Msg.DeleteConfirm", "「{0}」を削除しますか？"), name),
            L("Msg.Confirm", "確認"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (result != System.Windows.MessageBoxResult.Yes) return;

        // The id is read before the selection is cleared, because clearing it sets SelectedProject
        // to null and, through the change hook, empties ProjectAssets. The project leaves the list
        // before the service call runs.
        var id = SelectedProject.Id;
        Projects.Remove(SelectedProject);
        SelectedProject = null;
        await _projectService.DeleteProjectAsync(id);
        _log.Info($"プロジェクト削除: 「{name}」");
    }

    [RelayCommand]
    private async Task AddAssetToProjectAsync()
    {
        // Both a selected project here and a selected asset in the asset browser are required.
        if (SelectedProject == null || _assetBrowser.SelectedAsset == null) return;

        await _projectService.AddAssetToProjectAsync(SelectedProject.Id, _assetBrowser.SelectedAsset.Id);
        // The list is reloaded from the service instead of adding the asset locally, so it shows
        // exactly what the service returns afterwards.
        await RefreshProjectAssetsAsync();
        _log.Info($"プロジェクトに追加: 「{_assetBrowser.SelectedAsset.FileName}」→「{SelectedProject.Name}」");
    }

    [RelayCommand]
    private async Task RenameProjectAsync()
    {
        if (SelectedProject == null) return;
        var project = SelectedProject;
        var oldName = project.Name;
        var name = Microsoft.VisualBasic.Interaction.InputBox(
            L("PR.InputBox.RenamePrompt", "新しい名前を入力してください"),
            L("PR.InputBox.RenameTitle", "プロジェクト名変更"), oldName);
        // A cancelled, blank or unchanged name ends here with no service call.
        if (string.IsNullOrWhiteSpace(name) || name == oldName) return;

        await _projectService.RenameProjectAsync(project.Id, name);

        // ObservableCollection に Rename を通知する手段がないので、
        // 同じオブジェクトを一度削除して再挿入してリストに再描画させる
        project.Name = name;
        var index = Projects.IndexOf(project);
        if (index >= 0)
        {
            Projects.RemoveAt(index);
            Projects.Insert(index, project);
            // Restores the selection in case removing the item cleared it. If it was cleared,
            // setting it again also reloads the project's assets through the change hook.
            SelectedProject = project;
        }

        _log.Info($"プロジェクト名変更: 「{oldName}」→「{name}」");
    }

    public async Task DropAssetsToProjectAsync(Project targetProject, IEnumerable<Asset> assets)
    {
        // The assets are listed once, so the sequence is read a single time and the logged count
        // equals the number of add calls.
        var list = assets.ToList();
        foreach (var asset in list)
        {
            // Each add is awaited in turn, so assets are added one at a time in drop order.
            await _projectService.AddAssetToProjectAsync(targetProject.Id, asset.Id);
        }
        // The target can be any project, so the visible list is reloaded only when that project is
        // the one shown.
        if (SelectedProject?.Id == targetProject.Id)
        {
            await RefreshProjectAssetsAsync();
        }
        _log.Info($"プロジェクトへドロップ: 「{targetProject.Name}」に {list.Count} 件追加");
    }

    [RelayCommand]
    private async Task RemoveAssetFromProjectAsync()
    {
        if (SelectedProject == null || SelectedProjectAsset == null) return;

        // The names are captured first because the selected asset is cleared below and is needed
        // for the log.
        var asset = SelectedProjectAsset;
        var fileName = asset.FileName;
        var projectName = SelectedProject.Name;
        await _projectService.RemoveAssetFromProjectAsync(SelectedProject.Id, asset.Id);
        // The local collection is updated instead of reloading, which works because the selected
        // asset is the same object held in ProjectAssets.
        ProjectAssets.Remove(asset);
        // Clearing the selection also calls ShowPreview with null through the change hook.
        SelectedProjectAsset = null;
        _log.Info($"プロジェクトから除去: 「{fileName}」←「{projectName}」");
    }

    [RelayCommand]
    private async Task ExportCopyFilesAsync()
    {
        // An empty asset list ends here before any dialog opens.
        if (ProjectAssets.Count == 0) return;

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L("Dialog.CopyFolderTitle", "コピー先フォルダを選択")
        };
        if (dialog.ShowDialog() != true) return;

        await _exportService.CopyFilesAsync(ProjectAssets, dialog.FolderName);
        _log.Info($"ファイルコピー完了: 「{SelectedProject?.Name}」{ProjectAssets.Count} 件 → {dialog.FolderName}");
        System.Windows.MessageBox.Show(L("PR.Msg.CopyFilesDone", "ファイルのコピーが完了しました。"), L("Msg.Complete", "完了"),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        if (ProjectAssets.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L("Dialog.CsvTitle", "CSV エクスポート"),
            Filter = L("Dialog.CsvFilter", "CSV ファイル|*.csv"),
            FileName = (SelectedProject?.Name ?? "export") + ".csv"
        };
        if (dialog.ShowDialog() != true) return;

        await _exportService.ExportToCsvAsync(ProjectAssets, dialog.FileName);
        _log.Info($"CSV エクスポート完了: {dialog.FileName}");
        System.Windows.MessageBox.Show(L("Msg.CsvDone", "CSV エクスポートが完了しました。"), L("Msg.Complete", "完了"),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportJsonAsync()
    {
        if (ProjectAssets.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L("Dialog.JsonTitle", "JSON エクスポート"),
            Filter = L("Dialog.JsonFilter", "JSON ファイル|*.json"),
            FileName = (SelectedProject?.Name ?? "export") + ".json"
        };
        if (dialog.ShowDialog() != true) return;

        await _exportService.ExportToJsonAsync(ProjectAssets, dialog.FileName);
        _log.Info($"JSON エクスポート完了: {dialog.FileName}");
        System.Windows.MessageBox.Show(L("Msg.JsonDone", "JSON エクスポートが完了しました。"), L("Msg.Complete", "完了"),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportCreditListAsync()
    {
        if (ProjectAssets.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L("PR.Dialog.CreditTitle", "制作者情報一覧 出力"),
            Filter = L("PR.Dialog.CreditFilter", "テキストファイル|*.txt"),
            FileName = (SelectedProject?.Name ?? "project") + "_credits.txt"
        };
        if (dialog.ShowDialog() != true) return;

        // An empty string is passed as the project name when no project is selected.
        await _exportService.ExportCreditListAsync(ProjectAssets, SelectedProject?.Name ?? "", dialog.FileName);
        _log.Info($"制作者情報一覧 出力完了: {dialog.FileName}");
        System.Windows.MessageBox.Show(L("PR.Msg.CreditDone", "制作者情報一覧を出力しました。"), L("Msg.Complete", "完了"),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void CopyPaths()
    {
        if (ProjectAssets.Count == 0) return;

        // Unlike the file exports, this call is synchronous and needs no dialog.
        _exportService.CopyPathsToClipboard(ProjectAssets);
        _log.Info($"パスをクリップボードにコピー: 「{SelectedProject?.Name}」{ProjectAssets.Count} 件");
        System.Windows.MessageBox.Show(L("Msg.PathCopied", "パスをクリップボードにコピーしました。"), L("Msg.Complete", "完了"),
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// The setter returns before the assets arrive; an exception from the load reaches the
    /// application's unhandled-error handler.
    /// </summary>
    async partial void OnSelectedProjectChanged(Project? value) => await RefreshProjectAssetsAsync();
    /// <summary>
    /// Every change in the asset selection is passed on, including null.
    /// </summary>
    partial void OnSelectedProjectAssetChanged(Asset? value) => _preview.ShowPreview(value);
}
