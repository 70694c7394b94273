/*
 * Named project grouping assets, with an optional description and a UTC creation time set at
 * construction.
 */
namespace MaterialManager.Models;

public class Project
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<Asset> Assets { get; set; } = new();
}
