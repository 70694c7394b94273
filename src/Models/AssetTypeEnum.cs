/*
 * Asset kinds; metadata extraction and smart filters branch on these values.
 */
namespace MaterialManager.Models;

public enum AssetTypeEnum
{
    Image,
    Video,
    Audio,
    Font,
    Other
}
