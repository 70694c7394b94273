/*
 * Starts the WPF application by building a container of singleton services and view models,
 * applying the saved theme and language, and showing the main window. Only after the window is
 * visible does it initialize the database and load the four view models one after another, and
 * then it starts hash computation on a background thread. Theme and language are switched by
 * replacing one merged resource dictionary each. Static fields remember the dictionaries this
 * class inserted, so repeated calls replace them rather than stacking new ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using MaterialManager;
using MaterialManager.Infrastructure.Database;
using MaterialManager.Services;
using MaterialManager.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MaterialManager;

public partial class App : Application
{
    /// <summary>
    /// Stays null until OnStartup builds the provider; the Services getter suppresses the null
    /// check, so reading it earlier returns null.
    /// </summary>
    private IServiceProvider? _services;
    public IServiceProvider Services => _services!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show($"予期しないエラーが発生しました。\n\n{ex.Exception.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // instead of terminating it.
            ex.Handled = true;
        };

        _services = BuildServices();

        // 保存された設定を即座に適用（テーマ・言語）
        var settings = _services.GetRequiredService<SettingsService>().LoadSettings();
        ApplyTheme(settings.ThemeName);
        ApplyLanguage(settings.Language);

        var vm = _services.GetRequiredService<MainViewModel>();
        // Set before the window is shown, so the window first appears in the loading state while
        // the database work below runs.
        vm.IsLoading = true;

        // MainWindow を表示してから DB 初期化（UIブロック回避）
        var win = _services.GetRequiredService<MainWindow>();
        win.Show();

        var dbService = _services.GetRequiredService<DatabaseService>();
        // Awaited before any view model loads its data, so the loads below start only after
        // initialization finishes.
        await dbService.InitializeAsync();

        var folderTreeVm = _services.GetRequiredService<FolderTreeViewModel>();
        var assetVm = _services.GetRequiredService<AssetBrowserViewModel>();
        var projectVm = _services.GetRequiredService<ProjectViewModel>();
        var collectionVm = _services.GetRequiredService<CollectionViewModel>();
        // Each load is awaited in turn, so they run sequentially in this order rather than
        // concurrently.
        await folderTreeVm.LoadAsync();
        await assetVm.LoadAsync();
        await projectVm.LoadAsync();
        await collectionVm.LoadAsync();

        vm.IsLoading = false;

        // バックグラウンドでハッシュ未計算アセットを処理（起動速度に影響しない）
        var hashService = _services.GetRequiredService<FileHashService>();
        // The returned task is discarded, so startup does not wait for it and nothing here
        // observes its exceptions.
        _ = Task.Run(() => hashService.ComputeMissingHashesAsync());
    }

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();

        // Resolves to a materials.db file inside a MaterialManager folder under the user's roaming
        // application data folder.
        var dbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MaterialManager", "materials.db");

        // Creating a directory that already exists is not an error, so this runs safely on every
        // launch.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // The factory is a singleton, so the singleton services can each create short-lived
        // contexts from it.
        services.AddDbContextFactory<AppDbContext>(opt =>
            opt.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);

        // Services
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

        // ViewModels
        services.AddSingleton<FolderTreeViewModel>();
        services.AddSingleton<AssetBrowserViewModel>();
        services.AddSingleton<PreviewViewModel>();
        services.AddSingleton<ProjectViewModel>();
        services.AddSingleton<CollectionViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<LogViewModel>();
        services.AddSingleton<DuplicateManagerViewModel>();
        services.AddSingleton<MainViewModel>();

        // Controls
        services.AddSingleton<MainWindow>();

        // Every registration is a singleton, so each resolution in OnStartup returns the same
        // shared instance.
        return services.BuildServiceProvider();
    }

    private static ResourceDictionary? _currentThemeDict;
    private static ResourceDictionary? _currentLangDict;

    public static void ApplyTheme(string themeName)
    {
        var newDict = (ResourceDictionary)Application.LoadComponent(new Uri(
                $"/MaterialManager;component/Themes/{themeName}.xaml",
                UriKind.Relative));

        var merged = Application.Current.Resources.MergedDictionaries;
        // The dictionary from the previous call is looked up first. On the first call, the
        // fallback finds one loaded from a Source path containing Themes/, and if none exists the
        // new dictionary is appended.
        var idx = _currentThemeDict != null ? merged.IndexOf(_currentThemeDict) : -1;
        if (idx < 0)
        {
            for (int i = 0; i < merged.Count; i++)
                if (merged[i].Source?.OriginalString?.Contains("Themes/") == true) { idx = i; break; }
        }
        // Replacing the dictionary at the same index keeps its precedence among the merged
        // dictionaries.
        if (idx >= 0) merged[idx] = newDict; else merged.Add(newDict);
        _currentThemeDict = newDict;
    }


    public static event Action? LanguageChanged;

    public static void ApplyLanguage(string langCode)
    {
        var dict = new ResourceDictionary();
        // For example, langCode "ja" loads Languages/Lang.ja.xaml from the assembly's resources.
        var uri  = $"pack://application:,,,/MaterialManager;component/Languages/Lang.{langCode}.xaml";

        // The file is read as plain XML rather than loaded as XAML, and only sys:String elements
        // become entries.
        using var stream = Application.GetResourceStream(new Uri(uri))!.Stream;
        var xdoc = XDocument.Load(stream);
        var root = xdoc.Root!;

        // This must match the file's namespace string exactly; String elements declared under any
        // other namespace are skipped.
        var sysNs = XNamespace.Get("clr-namespace:System;assembly=System.Runtime");
        var xNs   = XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml");

        // sys:String 要素を ResourceDictionary に変換
        foreach (var el in root.Elements(XName.Get("String", sysNs.NamespaceName)))
        {
            var key   = el.Attribute(xNs)?.Value;
            var value = el.Value;
            // Elements without an x:Key are ignored, and if a key appears twice the later value
            // overwrites the earlier one.
            if (key != null)
                dict[key] = value;
        }

        // 既存の言語辞書と差し替え
        var merged = Application.Current.Resources.MergedDictionaries;
        var idx    = _currentLangDict != null ? merged.IndexOf(_currentLangDict) : -1;
        if (idx < 0)
        {
            for (int i = 0; i < merged.Count; i++)
            {
                if (merged[i].Source?.OriginalString?.Contains("Languages/") == true)
                { idx = i; break; }
            }
        }
        // The built dictionary has no Source, so later calls can find it only through
        // _currentLangDict, not through the Languages/ search.
        if (idx >= 0) merged[idx] = dict;
        else merged.Add(dict);
        _currentLangDict = dict;

        LanguageChanged?.Invoke();
    }
}
