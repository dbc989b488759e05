/*
 * Subtracts the number in the ConverterParameter from a bound float and returns a float, passing
 * the value through when the parameter is null or blank.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ValteNo.CommonModule;

public class FloatMinusConverter : IValueConverter
{
    static FloatMinusConverter _default;
    public static FloatMinusConverter Default
    {
        get => _default ?? (_default = new FloatMinusConverter());
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed float counts, and a double or any other type falls back to 0. So 2.5 bound
        // as a double, minus "1", gives -1.
        var valueFloat = (value as float?) ?? 0;
        if (parameter == null)
        {
            return valueFloat;
        }
        var paramString = parameter.ToString();
        if (string.IsNullOrWhiteSpace(paramString))
        {
            return valueFloat;
        }
        // Parsing uses the invariant culture and throws on bad text, so bad input fails the
        // conversion.
        var paramDouble = float.Parse(paramString, CultureInfo.InvariantCulture);
        return valueFloat - paramDouble;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
