/*
 * Maps a bound value to a Color: only a bool true takes the first hex colour of the parameter,
 * while false, null or any non-bool takes the second. ConvertBack is not supported.
 */
using System.Globalization;

namespace DaltaNia.Converters;

/// <summary>
/// Picks one of two colours from the parameter '#true|#false'.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var colors = (parameter as string ?? "#000000|#000000").Split('|');
        return Color.FromArgb(value is bool b && b ? colors[0] : colors[1]);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
