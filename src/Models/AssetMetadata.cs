/*
 * Optional technical details for one asset, linked by AssetId. Each measurement is nullable so it
 * can stay unset where it does not apply.
 */
namespace MaterialManager.Models;

public class AssetMetadata
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AssetId { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public TimeSpan? Duration { get; set; }
    public string? Codec { get; set; }
    public int? Fps { get; set; }
    public int? SampleRate { get; set; }
    public int? Channels { get; set; }
}
