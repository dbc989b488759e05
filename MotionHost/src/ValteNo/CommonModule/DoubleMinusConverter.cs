/*
 * Subtracts the number in the ConverterParameter from a bound double, and passes the value through
 * when the parameter is null or blank.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ValteNo.CommonModule;

public class DoubleMinusConverter : IValueConverter
{
    static DoubleMinusConverter _default;
    public static DoubleMinusConverter Default
    {
        get => _default ?? (_default = new DoubleMinusConverter());
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is used; any other value, including a boxed int, is treated as 0.
        var valueDouble = (value as double?) ?? 0;
        if (parameter == null)
        {
            return valueDouble;
        }
        var paramString = parameter.ToString();
        if (string.IsNullOrWhiteSpace(paramString))
        {
            return valueDouble;
        }
        // The parameter is parsed with the current culture, and malformed text throws out of the
        // converter.
        var paramDouble = double.Parse(paramString);
        return valueDouble - paramDouble;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
