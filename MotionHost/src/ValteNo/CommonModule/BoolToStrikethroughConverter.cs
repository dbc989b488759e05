/*
 * Maps a boolean binding value to a text decoration, one way only: false yields strikethrough and
 * true yields no decoration.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValteNo.CommonModule;

public class BoolToStrikethroughConverter : IValueConverter
{
    static BoolToStrikethroughConverter _default;
    public static BoolToStrikethroughConverter Default
    {
        get => _default ?? (_default = new BoolToStrikethroughConverter());
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Convert.ToBoolean returns false for null, so an unset value renders struck through. A
        // string other than True or False throws.
        var flag = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        if (!flag)
        {
            return TextDecorations.Strikethrough;
        }
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

}
