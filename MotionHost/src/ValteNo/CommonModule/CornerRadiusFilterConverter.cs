/*
 * Keeps only selected corners of a bound CornerRadius, using a CornerRadius parameter as a mask. A
 * mask component of 1 keeps that corner, and any other value zeroes it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValteNo.CommonModule;

public class CornerRadiusFilterConverter : IValueConverter
{
    static CornerRadiusFilterConverter _default;
    public static CornerRadiusFilterConverter Default
    {
        get => _default ?? (_default = new CornerRadiusFilterConverter());
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is CornerRadius cornerRadius)
        {
            // A parameter given as text rather than as a CornerRadius instance skips masking, and
            // the value is returned unchanged. Example: value 8 with mask 1,1,0,0 gives 8,8,0,0.
            // The 0.001 tolerance accepts 0.9995 as 1.
            if (parameter is CornerRadius param)
            {
                return new CornerRadius(
                    topLeft: Math.Abs(param.TopLeft - 1d) < 0.001 ? cornerRadius.TopLeft : 0,
                    topRight: Math.Abs(param.TopRight - 1d) < 0.001 ? cornerRadius.TopRight : 0,
                    bottomRight: Math.Abs(param.BottomRight - 1d) < 0.001 ?
                       cornerRadius.BottomRight : 0,
                    bottomLeft: Math.Abs(param.BottomLeft - 1d) < 0.001
                       ? cornerRadius.BottomLeft : 0);
            }
        }
        return value;

    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
