using System.Collections.Specialized;
using System.Windows.Controls;
using MaterialManager.ViewModels;

namespace MaterialManager.Views.Panels;

public partial class LogPanel : UserControl
{
    public LogPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is LogViewModel vm)
                vm.Entries.CollectionChanged += OnEntriesChanged;
        };
        Unloaded += (_, _) =>
        {
            if (DataContext is LogViewModel vm)
                vm.Entries.CollectionChanged -= OnEntriesChanged;
        };
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is LogViewModel vm && vm.Entries.Count > 0)
            LogListBox.ScrollIntoView(vm.Entries[vm.Entries.Count - 1]);
    }
}
