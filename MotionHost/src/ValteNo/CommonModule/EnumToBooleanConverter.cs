/*
 * WPF value converter that turns an equality test between the bound value and the converter
 * parameter into a boolean, optionally inverted, and on the way back returns the parameter only
 * when the control reports true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ValteNo.CommonModule
{
    public class EnumToBooleanConverter : IValueConverter
    {
        private static EnumToBooleanConverter _default;
        private static EnumToBooleanConverter _reversed;

        public static EnumToBooleanConverter Default => _default ?? (_default = new EnumToBooleanConverter());
        public static EnumToBooleanConverter Reversed => _reversed ?? (_reversed = new EnumToBooleanConverter { IsReversed = true });

        public bool IsReversed { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives a null result, and negating a null bool? keeps it null in the
            // Reversed instance.
            var result = value?.Equals(parameter);
            if(IsReversed)
            {
                result = !result;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // False and null return Binding.DoNothing, so clearing one option leaves the source
            // property unchanged.
            if (value == null || !value.Equals(true)) return Binding.DoNothing;

            return parameter;
        }
    }
}
