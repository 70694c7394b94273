/*
 * Filter criteria: search text, tag ids, an optional asset type and a favorites-only flag.
 */
namespace MaterialManager.Models;

public class SmartCollectionFilter
{
    public string? SearchText { get; set; }
    public List<Guid> TagIds { get; set; } = new();
    public AssetTypeEnum? TypeFilter { get; set; }
    public bool FavoritesOnly { get; set; }
}
