/*
 * Keeps an in-memory log as an observable list. Info and Warning each append an entry tagged INFO
 * or WARN, which a UI bound to Entries sees as it arrives; nothing is written to disk or trimmed.
 */
using System.Collections.ObjectModel;

namespace MaterialManager.Services;

public class LogEntry
{
    /// <summary>
    /// Stamped in local time when the entry is created.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Level { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public class LogService
{
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public void Info(string message) => Add("INFO", message);

    public void Warning(string message) => Add("WARN", message);

    private void Add(string level, string message) =>
        Entries.Add(new LogEntry { Level = level, Message = message });
}
