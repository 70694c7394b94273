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

    protected Theme(string back, string fore, string border, string selected) =>
        (_back, _fore, _border, _selected) = (ToBrush(back), ToBrush(fore), ToBrush(border), ToBrush(selected));

    /// <summary>
    /// Real AvalonDock themes only return the address of a XAML resource dictionary from
    /// GetResourceUri. This stub has no such method and builds its dictionary in code instead,
    /// holding one background brush and styles for tab controls and tab items.
    /// </summary>
    internal ResourceDictionary CreateResources()
    {
        var tab = NewStyle<TabItem>((Control.TemplateProperty, TabTemplate), (Control.ForegroundProperty, _fore), (Control.BackgroundProperty, Brushes.Transparent));
        tab.Triggers.Add(new Trigger { Property = TabItem.IsSelectedProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, _selected) } });
        var pane = NewStyle<TabControl>((Control.BackgroundProperty, _back), (Control.ForegroundProperty, _fore),
            (Control.BorderBrushProperty, _border), (Control.PaddingProperty, new Thickness(0)));
        return new ResourceDictionary { { BackgroundKey, _back }, { PaneStyleKey, pane }, { TabStyleKey, tab } };
    }

    private static Brush ToBrush(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

    private static Style NewStyle<T>(params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(typeof(T));
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    // A flat tab: its header on its Background.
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
