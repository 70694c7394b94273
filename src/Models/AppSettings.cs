/*
 * Settings object for scanning, thumbnails, sorting, external apps, theme, language and excluded
 * paths; each property has a default that applies until a saved value replaces it.
 */
namespace MaterialManager.Models;

public class AppSettings
{
    public string DefaultScanFolder { get; set; } = string.Empty;
    public bool RecursiveScan { get; set; } = true;
    public double ThumbnailSize { get; set; } = 130;
    /// <summary>
    /// ThumbnailService uses this as its semaphore size, so it must be at least 1.
    /// </summary>
    public int MaxConcurrency { get; set; } = 4;
    public string SortKey { get; set; } = "FileName";
    public bool SortAscending { get; set; } = true;
    public List<ExternalApp> ExternalApps { get; set; } = new();
    public string ThemeName { get; set; } = "Light";
    public string Language { get; set; } = "ja";
    public List<string> ExcludedFilePaths { get; set; } = new();
}
