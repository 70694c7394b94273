/*
 * Keeps the log list scrolled to its newest entry. It follows the view model's Entries collection,
 * moving the change subscription whenever the DataContext changes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class LogPanel : UserControl
{
    public LogPanel()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            // Unhooking the previous view model stops it from keeping this panel alive and
            // scrolling it after replacement.
            if (e.OldValue is LogViewModel old)
                old.Entries.CollectionChanged -= OnEntriesChanged;
            SubscribeToEntries();
        };
    }

    private void SubscribeToEntries()
    {
        if (DataContext is not LogViewModel vm)
            return;

        vm.Entries.CollectionChanged += OnEntriesChanged;
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (LogList.Items.Count == 0)
            return;

        LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
    }
}
