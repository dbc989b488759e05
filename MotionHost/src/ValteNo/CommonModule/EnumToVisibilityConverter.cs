/*
 * WPF converter that shows an element when the bound value equals the converter parameter and
 * otherwise hides it as Collapsed or Hidden; the four static instances cover each combination of
 * UseHidden and IsReversed. ConvertBack yields whether the visibility state matches the parameter
 * as a bool, not an enum value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValteNo.CommonModule
{
   public class EnumToVisibilityConverter : IValueConverter
    {
        private static EnumToVisibilityConverter _default;
        private static EnumToVisibilityConverter _defaultReversed;
        public static EnumToVisibilityConverter Default => _default ?? (_default = new EnumToVisibilityConverter());
        public static EnumToVisibilityConverter DefaultReversed => _defaultReversed ?? (_defaultReversed = new EnumToVisibilityConverter(false,true));
        private static EnumToVisibilityConverter _defaultHidden;
        private static EnumToVisibilityConverter _defaultHiddenReversed;
        public static EnumToVisibilityConverter DefaultHidden => (_defaultHidden ?? (_defaultHidden = new EnumToVisibilityConverter(true, false)));
        public static EnumToVisibilityConverter DefaultHiddenReversed => (_defaultHiddenReversed ?? (_defaultHiddenReversed = new EnumToVisibilityConverter(true, true)));

        public EnumToVisibilityConverter()
        {
        }

        public EnumToVisibilityConverter(bool useHidden, bool isReversed)
        {
            UseHidden = useHidden;
            IsReversed = isReversed;
        }

        public bool UseHidden { get; set; } = false;
        public bool IsReversed { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value counts as no match, so it is hidden by the normal instances and shown
            // by the reversed ones.
            bool isVisible = value?.Equals(parameter) ?? false;
            if (IsReversed)
            {
                isVisible = !isVisible;
            }
            // Hidden keeps the element's layout space, while Collapsed removes it from layout.
            return isVisible ? Visibility.Visible : (UseHidden ? Visibility.Hidden : Visibility.Collapsed);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                var result = visibility == Visibility.Visible;
                if (IsReversed)
                {
                    result = !result;
                }

                // Compares the computed bool with the parameter, so parameter true with
                // Visibility.Visible returns true; an enum parameter is not a bool and so yields
                // false.
                return result.Equals(parameter);
            }

            return Binding.DoNothing;
        }
    }
}
