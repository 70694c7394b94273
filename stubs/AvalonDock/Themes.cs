// Stands in for AvalonDock (Dirkster.AvalonDock), which is not served here: the dock themes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AvalonDock.Themes;

/// <summary>Colours of the docking manager: its background, pane tabs and borders.</summary>
public abstract class Theme
{
    internal static readonly object BackgroundKey = new(), PaneStyleKey = new(), TabStyleKey = new();
    private static readonly ControlTemplate TabTemplate = CreateTabTemplate();
    private readonly Brush _back, _fore, _border, _selected;

    protected Theme(string back, string fore, string border, string selected)
    {
        static Brush B(string c) { var b = (Brush)new BrushConverter().ConvertFromString(c)!; b.Freeze(); return b; }
        (_back, _fore, _border, _selected) = (B(back), B(fore), B(border), B(selected));
    }

    internal ResourceDictionary CreateResources()
    {
        var pane = new Style(typeof(TabControl));
        pane.Setters.Add(new Setter(Control.BackgroundProperty, _back));
        pane.Setters.Add(new Setter(Control.ForegroundProperty, _fore));
        pane.Setters.Add(new Setter(Control.BorderBrushProperty, _border));
        pane.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        var tab = new Style(typeof(TabItem));
        tab.Setters.Add(new Setter(Control.TemplateProperty, TabTemplate));
        tab.Setters.Add(new Setter(Control.ForegroundProperty, _fore));
        tab.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, _selected));
        tab.Triggers.Add(selected);
        return new ResourceDictionary { { BackgroundKey, _back }, { PaneStyleKey, pane }, { TabStyleKey, tab } };
    }

    private static ControlTemplate CreateTabTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));
        var header = new FrameworkElementFactory(typeof(ContentPresenter));
        header.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(HeaderedContentControl.HeaderProperty));
        border.AppendChild(header);
        return new ControlTemplate(typeof(TabItem)) { VisualTree = border };
    }
}

public class Vs2013LightTheme() : Theme("#FFF5F5F5", "#FF1E1E1E", "#FFCCCCCC", "#FFFFFFFF");

public class Vs2013DarkTheme() : Theme("#FF252526", "#FFF1F1F1", "#FF3F3F46", "#FF3F3F46");
