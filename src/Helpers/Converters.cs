/*
 * Value converter for WPF bindings that inverts a boolean: only a boxed true collapses the
 * element, while false, null or any other value leaves it visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MaterialManager.Helpers;

/// <summary>true → Collapsed, false → Visible。</summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The reverse direction gives false only for Visible; Collapsed, Hidden, null or a
    /// non-Visibility value all give true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not Visibility.Visible;
}
