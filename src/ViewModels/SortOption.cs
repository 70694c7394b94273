using System.Windows;

namespace MaterialManager.ViewModels;

/// <summary>
/// An entry of the sort ComboBox on the "Materials" page.
/// Label is localized from resources; Key names the sort field.
/// </summary>
public record SortOption(string Label, string Key)
{
    private static string R(string key) => Application.Current.TryFindResource(key) as string ?? key;

    public static SortOption[] CreateAll() =>
    [
        new(R("AB.Sort.Name"), "FileName"),
        new(R("AB.Sort.Date"), "ModifiedAt"),
        new(R("AB.Sort.Size"), "FileSize"),
        new(R("AB.Sort.Resolution"), "Resolution"),
        new(R("AB.Sort.Usage"), "UsageCount"),
    ];
}
