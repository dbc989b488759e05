/*
 * Multiplies a bound number by the ConverterParameter; for example, 10 with "0.5" gives 5.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ValteNo.CommonModule;

public class DoubleMultiplierConverter : IValueConverter
{
    static DoubleMultiplierConverter _default;
    public static DoubleMultiplierConverter Default
    {
        get => _default ?? (_default = new DoubleMultiplierConverter());
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // Boxed doubles are taken as they are, and other values go through invariant-culture
            // conversion. A failure on either side returns Binding.DoNothing, so the target keeps
            // its current value.
            var doubleValue = (value as double?) ?? System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            var doubleMultiplerValue = (parameter as double?) ?? System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            return doubleValue * doubleMultiplerValue;
        }
        catch (Exception)
        {
            return Binding.DoNothing;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
