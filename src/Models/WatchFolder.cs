/*
 * Folder path to watch, with recursion and enabled flags that both default to true.
 */
namespace MaterialManager.Models;

public class WatchFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = string.Empty;
    public bool IsRecursive { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
}
