// Stands in for AvalonDock (Dirkster.AvalonDock), which is not served here: the layout model.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Layout;

public abstract class LayoutElement { }

/// <summary>
/// This LayoutRoot holds only a root panel, whereas AvalonDock's also tracks hidden content,
/// floating windows and side areas.
/// </summary>
[ContentProperty(nameof(RootPanel))]
public class LayoutRoot { public LayoutPanel? RootPanel { get; set; } }

[ContentProperty(nameof(Children))]
public class LayoutPanel : LayoutElement
{
    public Orientation Orientation { get; set; }
    public ObservableCollection<LayoutElement> Children { get; } = [];
}

/// <summary>A pane shown as tabs; it owns the items added to it and reports their changes.</summary>
public abstract class LayoutPane : LayoutElement
{
    public event NotifyCollectionChangedEventHandler? ChildrenChanged;
    internal abstract IEnumerable<LayoutContent> Items { get; }

    protected void Watch<T>(ObservableCollection<T> children) where T : LayoutContent =>
        children.CollectionChanged += (_, e) =>
        {
            foreach (LayoutContent c in e.NewItems ?? Array.Empty<object>()) c.Parent = this;
            ChildrenChanged?.Invoke(this, e);
        };
}

[ContentProperty(nameof(Children))]
public class LayoutAnchorablePane : LayoutPane
{
    public LayoutAnchorablePane() => Watch(Children);
    public ObservableCollection<LayoutAnchorable> Children { get; } = [];
    public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);
    public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);
    internal override IEnumerable<LayoutContent> Items => Children;
}

[ContentProperty(nameof(Children))]
public class LayoutDocumentPane : LayoutPane
{
    public LayoutDocumentPane() => Watch(Children);
    public ObservableCollection<LayoutDocument> Children { get; } = [];
    internal override IEnumerable<LayoutContent> Items => Children;
}

[ContentProperty(nameof(Content))]
public abstract class LayoutContent : LayoutElement, INotifyPropertyChanged
{
    private string? _title;
    public event PropertyChangedEventHandler? PropertyChanged;
    internal LayoutPane? Parent { get; set; }
    public object? Content { get; set; }
    public bool CanClose { get; set; } = true;

    public string? Title
    {
        get => _title;
        set { _title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); }
    }
}

public class LayoutDocument : LayoutContent { }

public class LayoutAnchorable : LayoutContent
{
    private int _index;
    public bool CanHide { get; set; } = true;
    public bool IsHidden { get; private set; }

    // Takes this item out of its pane; Show() puts it back at the same place.
    public void Hide()
    {
        if (IsHidden || Parent is not LayoutAnchorablePane pane) return;
        _index = pane.Children.IndexOf(this);
        IsHidden = true;
        // AvalonDock moves a hidden anchorable into the layout root's Hidden list; this stub only
        // removes it from the pane.
        pane.Children.Remove(this);
    }

    public void Show()
    {
        if (!IsHidden || Parent is not LayoutAnchorablePane pane) return;
        IsHidden = false;
        pane.Children.Insert(Math.Clamp(_index, 0, pane.Children.Count), this);
    }
}
