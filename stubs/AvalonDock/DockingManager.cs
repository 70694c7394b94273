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

    // No template: the manager draws its own single child, _host.
    static DockingManager() => DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));

    public DockingManager()
    {
        _host.SetResourceReference(Border.BackgroundProperty, Theme.BackgroundKey);
        AddLogicalChild(_host);
        AddVisualChild(_host);
    }

    /// <summary>
    /// In this stub, Layout is a plain property that rebuilds every tab when it is set after
    /// initialization; in AvalonDock, Layout is a dependency property.
    /// </summary>
    public LayoutRoot? Layout { get; set { field = value; if (IsInitialized) Rebuild(); } }

    public Theme? Theme
    {
        get;
        set
        {
            field = value;
            Resources.MergedDictionaries.Clear();
            if (value is not null) Resources.MergedDictionaries.Add(value.CreateResources());
        }
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _host;
    protected override IEnumerator LogicalChildren => new object[] { _host }.GetEnumerator();

    protected override void OnInitialized(EventArgs e) { base.OnInitialized(e); Rebuild(); }

    private void Rebuild()
    {
        // Free every hosted Content from its old tab before hosting it again.
        foreach (var (pane, tabs) in _panes)
        {
            pane.ChildrenChanged -= OnChildrenChanged;
            foreach (TabItem item in tabs.Items) Detach(item);
            tabs.Items.Clear();
        }
        _panes.Clear();
        _host.Child = Layout?.RootPanel is { } root ? Build(root) : null;
        foreach (var (pane, tabs) in _panes)
        {
            foreach (var content in pane.Items) tabs.Items.Add(CreateTab(content));
            pane.ChildrenChanged += OnChildrenChanged;
            UpdatePane(tabs);
        }
    }

    /// <summary>
    /// Produces a fixed grid of tab controls; unlike in AvalonDock, panes here cannot be dragged,
    /// floated or auto-hidden.
    /// </summary>
    private UIElement Build(LayoutElement element)
    {
        if (element is LayoutPane pane)
        {
            var tabs = new TabControl();
            tabs.SetResourceReference(StyleProperty, Theme.PaneStyleKey);
            return _panes[pane] = tabs;
        }
        var panel = (LayoutPanel)element;
        var horizontal = panel.Orientation == Orientation.Horizontal;
        var grid = new Grid();
        var views = new List<(UIElement View, DefinitionBase Definition)>();
        var splitters = new List<GridSplitter>();
        foreach (var child in panel.Children)
        {
            if (views.Count > 0)
            {
                var splitter = new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brushes.Transparent,
                    ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows, Width = horizontal ? 4 : double.NaN, Height = horizontal ? double.NaN : 4 };
                splitters.Add(splitter);
                AddToGrid(grid, horizontal, GridLength.Auto, splitter);
            }
            // Only anchorable panes read a dock size here, and document panes always take one
            // star; AvalonDock gives document panes DockWidth and DockHeight too.
            var size = child is LayoutAnchorablePane a ? (horizontal ? a.DockWidth : a.DockHeight) : new GridLength(1, GridUnitType.Star);
            var view = Build(child);
            views.Add((view, AddToGrid(grid, horizontal, size, view)));
        }
        // A pane folds away with the splitter before it (the first pane: the one after it).
        for (var i = 0; i < views.Count; i++)
            if (views[i].View is TabControl tabs) tabs.Tag = new Slot(views[i].Definition, i > 0 ? splitters[i - 1] : splitters.FirstOrDefault());
        return grid;
    }

    private static DefinitionBase AddToGrid(Grid grid, bool horizontal, GridLength size, UIElement view)
    {
        DefinitionBase definition = horizontal ? new ColumnDefinition { Width = size } : new RowDefinition { Height = size };
        if (definition is ColumnDefinition column) { Grid.SetColumn(view, grid.ColumnDefinitions.Count); grid.ColumnDefinitions.Add(column); }
        else { Grid.SetRow(view, grid.RowDefinitions.Count); grid.RowDefinitions.Add((RowDefinition)definition); }
        grid.Children.Add(view);
        return definition;
    }

    private static GridLength GetSize(DefinitionBase d) => d is ColumnDefinition c ? c.Width : ((RowDefinition)d).Height;
    private static void SetSize(DefinitionBase d, GridLength size) { if (d is ColumnDefinition c) c.Width = size; else ((RowDefinition)d).Height = size; }

    private TabItem CreateTab(LayoutContent content)
    {
        var item = new TabItem { Content = content.Content, Tag = content };
        item.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(LayoutContent.Title)) { Source = content });
        item.SetResourceReference(StyleProperty, Theme.TabStyleKey);
        return item;
    }

    private static TabItem Detach(TabItem item) { item.Content = null; return item; }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var pane = (LayoutPane)sender!;
        var tabs = _panes[pane];
        // Drop the tabs of items that left the pane (freeing their Content), then put a tab for each item in its place.
        var wanted = pane.Items.ToList();
        foreach (var gone in tabs.Items.Cast<TabItem>().Where(t => !wanted.Contains((LayoutContent)t.Tag)).ToList())
            tabs.Items.Remove(Detach(gone));
        for (var i = 0; i < wanted.Count; i++)
        {
            if (i < tabs.Items.Count && ((TabItem)tabs.Items[i]).Tag == wanted[i]) continue;
            var existing = tabs.Items.Cast<TabItem>().FirstOrDefault(t => t.Tag == wanted[i]);
            if (existing is not null) tabs.Items.Remove(existing);
            var tab = existing ?? CreateTab(wanted[i]);
            tabs.Items.Insert(i, tab);
            tab.IsSelected = true;
        }
        UpdatePane(tabs);
    }

    // Keeps a tab selected, and folds an empty pane (and its splitter) away until it has items again.
    private static void UpdatePane(TabControl tabs)
    {
        if (tabs.SelectedIndex < 0 && tabs.Items.Count > 0) tabs.SelectedIndex = 0;
        var empty = tabs.Items.Count == 0;
        if (tabs.Tag is Slot slot && empty != (tabs.Visibility == Visibility.Collapsed))
        {
            if (empty) slot.Saved = GetSize(slot.Definition);
            SetSize(slot.Definition, empty ? GridLength.Auto : slot.Saved);
            if (slot.Splitter is not null) slot.Splitter.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }
        tabs.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }
}
