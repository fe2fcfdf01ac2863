/*
 * Maps an int source value to a bool that is true only when it equals the integer parsed from the
 * converter parameter, and maps true back to that integer.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObvaVia.Services;

public sealed class IndexEqualsConverter : IValueConverter
{
    /// <summary>
    /// A non-int value or a parameter that does not parse as an int gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i && int.TryParse(System.Convert.ToString(parameter, culture), out var n) && i == n;

    /// <summary>
    /// False or an unparsable parameter returns UnsetValue, so the binding leaves the source value
    /// unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true && int.TryParse(System.Convert.ToString(parameter, culture), out var n)
            ? n
            : DependencyProperty.UnsetValue;
}
