/*
 * Hides an element when its bound value is null or a blank string, and shows it for everything
 * else. It is a one-way converter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MotionHost;

public class EmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only null and strings that are empty or whitespace collapse the element. Any other
        // object shows it, even 0 or an empty collection.
        return value is null
            ? Visibility.Collapsed
            : value is string str
                ? string.IsNullOrWhiteSpace(str) ? Visibility.Collapsed : Visibility.Visible
                : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
