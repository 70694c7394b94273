/*
 * Shows the shared log service's entries in the view, with commands to clear them or to copy them
 * all to the clipboard as tab-separated lines.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using MaterialManager.Services;

namespace MaterialManager.ViewModels;

public partial class LogViewModel : ViewModelBase
{
    private readonly LogService _log;

    public ObservableCollection<LogEntry> Entries => _log.Entries;

    [RelayCommand]
    private void Clear() => _log.Entries.Clear();

    [RelayCommand]
    private void CopyAll()
    {
        var sb = new StringBuilder();
        foreach (var e in _log.Entries)
            sb.AppendLine($"{e.Timestamp:HH:mm:ss}\t{e.Level}\t{e.Message}");
        // Nothing is written to the clipboard when the log is empty.
        if (sb.Length > 0) System.Windows.Clipboard.SetText(sb.ToString());
    }

    public LogViewModel(LogService log) => _log = log;
}
