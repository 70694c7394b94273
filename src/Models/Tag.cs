/*
 * Named label holding a hex color string, gray by default, and linked to many assets.
 */
namespace MaterialManager.Models;

public class Tag
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#808080";
    public List<Asset> Assets { get; set; } = new();
}
