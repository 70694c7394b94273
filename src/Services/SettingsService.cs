/*
 * Loads and saves AppSettings as indented JSON in the application data folder. The path is static
 * so that BackupService can include the same file. Loading reads the file anew each time and falls
 * back to defaults when the file is missing, unreadable or malformed.
 */
using System.IO;
using System.Text.Json;
using MaterialManager.Models;

namespace MaterialManager.Services;

public class SettingsService
{
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MaterialManager", "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>settings.json を毎回読み直す。無い・読めない場合は既定値。</summary>
    public AppSettings LoadSettings()
    {
        try
        {
            // A file that holds the JSON null also gives the defaults.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        // Only IO, JSON and access errors fall through to here; any other exception propagates.
        return new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        // The folder is created first, since WriteAllText fails when it is missing; errors while
        // writing propagate to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
