using System.Globalization;

namespace DaltaNia.Converters;

/// <summary>
/// Picks a colour from the parameter 'N|#equal|#other': the first when the value equals N.
/// </summary>
public class IntEqualityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var parts = (parameter as string ?? "0|#000000|#000000").Split('|');
        var isEqual = value?.ToString() == parts[0];
        return Color.FromArgb(isEqual ? parts[1] : parts[2]);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
