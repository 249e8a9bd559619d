/*
 * Negates a bound bool in both directions, so it also serves two-way bindings; null or any
 * non-bool value counts as false and gives true.
 */
using System.Globalization;

namespace DaltaNia.Converters;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }
}
