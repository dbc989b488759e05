/*
 * WPF converter that masks a Thickness side by side: each side of the bound value is kept where
 * the Thickness parameter has 1 on that side and set to zero elsewhere. A value or parameter that
 * is not a Thickness passes the value through unchanged, and converting back does nothing.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace ValteNo.CommonModule
{
    public class ThicknessFilterConverter : IValueConverter
    {
        private static ThicknessFilterConverter _default;
        public static ThicknessFilterConverter Default => _default ?? (_default = new ThicknessFilterConverter());

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Thickness)) return value;
            var thickness = (Thickness)value;
            if (!(parameter is Thickness)) return value;
            var param = (Thickness)parameter;
            // Each side is compared with 1 within 0.001; for example, value 4,5,6,7 with parameter
            // 1,0,1,0 gives 4,0,6,0.
            return new Thickness(
                Math.Abs(param.Left - 1.0) < 0.001 ? thickness.Left : 0.0,
                Math.Abs(param.Top - 1.0) < 0.001 ? thickness.Top : 0.0,
                Math.Abs(param.Right - 1.0) < 0.001 ? thickness.Right : 0.0,
                Math.Abs(param.Bottom - 1.0) < 0.001 ? thickness.Bottom : 0.0);

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
