/*
 * Subtracts the integer in the ConverterParameter from a bound int, and passes the value through
 * when the parameter is null or blank.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ValteNo.CommonModule;

public class IntMinusConverter : IValueConverter
{
    static IntMinusConverter _default;
    public static IntMinusConverter Default
    {
        get => _default ?? (_default = new IntMinusConverter());
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed int is used; values of other types count as 0.
        var valueInt = (value as int?) ?? 0;
        if (parameter == null)
        {
            return valueInt;
        }
        var paramString = parameter.ToString();
        if (string.IsNullOrWhiteSpace(paramString))
        {
            return valueInt;
        }
        // The parameter is parsed with the current culture, and text such as "1.5" or an
        // overflowing number throws out of the converter.
        var paramInt = int.Parse(paramString);
        return valueInt - paramInt;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
