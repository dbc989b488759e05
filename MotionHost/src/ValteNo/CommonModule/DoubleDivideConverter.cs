/*
 * Divides a bound number by the ConverterParameter. Boxed doubles are used directly, and other
 * values and strings are converted with the invariant culture.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace ValteNo.CommonModule;

public class DoubleDivideConverter : IValueConverter
{
    static DoubleDivideConverter _default;
    public static DoubleDivideConverter Default
    {
        get => _default ?? (_default = new DoubleDivideConverter());
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var doubleValue = (value as double?) ?? System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            var doubleDividValue = (parameter as double?) ?? System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            // A zero value returns 0 before any division, while a nonzero value divided by a zero
            // parameter yields infinity. Any conversion failure returns Binding.DoNothing, which
            // leaves the target untouched.
            if (doubleValue == 0) return 0;
            return doubleValue / doubleDividValue;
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
