/*
 * Enum with two delete modes: LibraryOnly and Disk.
 */
namespace MaterialManager.ViewModels;

public enum DeleteModeEnum
{
    LibraryOnly,
    Disk
}
