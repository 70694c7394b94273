// Stands in for AvalonDock (Dirkster.AvalonDock), which is not served here: the docking manager.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock.Layout;
using AvalonDock.Themes;

[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Themes")]

namespace AvalonDock;

/// <summary>Shows a LayoutRoot: panels become Grids with splitters, panes become TabControls.</summary>
[ContentProperty(nameof(Layout))]
public class DockingManager : Control
{
    private sealed record Slot(DefinitionBase Definition, UIElement? Splitter) { public GridLength Saved; }

    private readonly Border _host = new();
    private readonly Dictionary<LayoutPane, TabControl> _panes = [];
    private LayoutRoot? _layout;
    private Theme? _theme;

    static DockingManager() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));

    public DockingManager()
    {
        _host.SetResourceReference(Border.BackgroundProperty, Theme.BackgroundKey);
        AddLogicalChild(_host);
        AddVisualChild(_host);
    }

    public LayoutRoot? Layout
    {
        get => _layout;
        set { _layout = value; if (IsInitialized) Rebuild(); }
    }

    public Theme? Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Resources.MergedDictionaries.Clear();
            if (value is not null) Resources.MergedDictionaries.Add(value.CreateResources());
        }
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _host;
    protected override IEnumerator LogicalChildren => new object[] { _host }.GetEnumerator();

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Rebuild();
    }

    private void Rebuild()
    {
        // Unhook the old view and free every hosted Content before it is hosted again.
        foreach (var (pane, tabs) in _panes)
        {
            pane.ChildrenChanged -= OnChildrenChanged;
            foreach (TabItem item in tabs.Items) item.Content = null;
            tabs.Items.Clear();
        }
        _panes.Clear();
        _host.Child = _layout?.RootPanel is { } root ? Build(root) : null;
        foreach (var (pane, tabs) in _panes)
        {
            foreach (var content in pane.Items) tabs.Items.Add(CreateTab(content));
            pane.ChildrenChanged += OnChildrenChanged;
            UpdatePane(tabs);
        }
    }

    private UIElement Build(LayoutElement element)
    {
        if (element is LayoutPane pane)
        {
            var tabs = new TabControl();
            tabs.SetResourceReference(StyleProperty, Theme.PaneStyleKey);
            return _panes[pane] = tabs;
        }
        if (element is not LayoutPanel panel) return new Grid();
        var horizontal = panel.Orientation == Orientation.Horizontal;
        var grid = new Grid();
        GridSplitter? previous = null;
        for (var i = 0; i < panel.Children.Count; i++)
        {
            var child = panel.Children[i];
            GridSplitter? next = null;
            if (i > 0)
            {
                next = new GridSplitter
                {
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Transparent,
                };
                if (horizontal) next.Width = 4; else next.Height = 4;
                AddToGrid(grid, horizontal, GridLength.Auto, next);
                // The first child shares the splitter that follows it.
                if (i == 1 && grid.Children[0] is TabControl { Tag: Slot first }) grid.Children[0].SetValue(TagProperty, first with { Splitter = next });
            }
            var size = child is LayoutAnchorablePane a ? (horizontal ? a.DockWidth : a.DockHeight) : new GridLength(1, GridUnitType.Star);
            var view = Build(child);
            var definition = AddToGrid(grid, horizontal, size, view);
            if (view is TabControl tabs) tabs.Tag = new Slot(definition, next);
            previous = next;
        }
        return grid;
    }

    private static DefinitionBase AddToGrid(Grid grid, bool horizontal, GridLength size, UIElement view)
    {
        DefinitionBase definition;
        if (horizontal)
        {
            Grid.SetColumn(view, grid.ColumnDefinitions.Count);
            grid.ColumnDefinitions.Add((ColumnDefinition)(definition = new ColumnDefinition { Width = size }));
        }
        else
        {
            Grid.SetRow(view, grid.RowDefinitions.Count);
            grid.RowDefinitions.Add((RowDefinition)(definition = new RowDefinition { Height = size }));
        }
        grid.Children.Add(view);
        return definition;
    }

    private TabItem CreateTab(LayoutContent content)
    {
        var item = new TabItem { Content = content.Content, Tag = content };
        item.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(LayoutContent.Title)) { Source = content });
        item.SetResourceReference(StyleProperty, Theme.TabStyleKey);
        return item;
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var pane = (LayoutPane)sender!;
        var tabs = _panes[pane];
        // Remove the tabs of items no longer in the pane, then add tabs for new ones at their places.
        foreach (var item in tabs.Items.Cast<TabItem>().Where(t => !pane.Items.Contains(t.Tag)).ToList())
        {
            item.Content = null;
            tabs.Items.Remove(item);
        }
        var index = 0;
        foreach (var content in pane.Items)
        {
            if (index < tabs.Items.Count && ((TabItem)tabs.Items[index]).Tag == content) { index++; continue; }
            var existing = tabs.Items.Cast<TabItem>().FirstOrDefault(t => t.Tag == content);
            if (existing is not null) tabs.Items.Remove(existing); else existing = CreateTab(content);
            tabs.Items.Insert(index++, existing);
            existing.IsSelected = true;
        }
        UpdatePane(tabs);
    }

    /// <summary>Keeps a tab selected, and folds an empty pane (and its splitter) away.</summary>
    private static void UpdatePane(TabControl tabs)
    {
        if (tabs.SelectedIndex < 0 && tabs.Items.Count > 0) tabs.SelectedIndex = 0;
        var empty = tabs.Items.Count == 0;
        if (tabs.Tag is Slot slot && empty != (tabs.Visibility == Visibility.Collapsed))
        {
            if (empty) slot.Saved = slot.Definition is ColumnDefinition c ? c.Width : ((RowDefinition)slot.Definition).Height;
            var size = empty ? GridLength.Auto : slot.Saved;
            if (slot.Definition is ColumnDefinition column) column.Width = size; else ((RowDefinition)slot.Definition).Height = size;
            if (slot.Splitter is not null) slot.Splitter.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }
        tabs.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }
}
