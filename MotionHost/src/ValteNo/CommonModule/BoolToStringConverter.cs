/*
 * Turns a boolean binding value into one of two strings. The pair comes from a ConverterParameter
 * of the form true::false or, when no such parameter is given, from the TrueString and FalseString
 * dependency properties. Deriving from DependencyObject lets an instance set or bind those two
 * strings in XAML. The shared Default instance leaves both null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValteNo.CommonModule;

public class BoolToStringConverter : DependencyObject, IValueConverter
{
    static BoolToStringConverter _default;
    public static BoolToStringConverter Default
    {
        get => _default ?? (_default = new BoolToStringConverter());
    }

    public static readonly DependencyProperty FalseStringProperty = DependencyProperty.Register(
        "FalseString",
        typeof(string),
        typeof(BoolToStringConverter),
        new PropertyMetadata(null, new PropertyChangedCallback(FalseStringPropertyChanged))
    );

    public string FalseString
    {
        get => (string)GetValue(FalseStringProperty);
        set => SetValue(FalseStringProperty, value);
    }

    static void FalseStringPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }
    public static readonly DependencyProperty TrueStringProperty = DependencyProperty.Register(
      "TrueString",
      typeof(string),
      typeof(BoolToStringConverter),
      new PropertyMetadata(null, new PropertyChangedCallback(TrueStringPropertyChanged))
  );

    public string TrueString
    {
        get => (string)GetValue(TrueStringProperty);
        set => SetValue(TrueStringProperty, value);
    }

    static void TrueStringPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var flag = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        // The parameter takes precedence over the properties: with "Open::Closed", true gives
        // "Open" and false gives "Closed". Segments after a second separator are ignored.
        var dualString = parameter as string;
        if (dualString != null && dualString.Contains("::"))
        {
            var array = dualString.Split("::");
            if (!flag)
            {
                return array[1];
            }
            return array[0];
        }
        // Without a parameter that contains the separator, a property still left null sends null
        // to the target.
        if (!flag)
        {
            return FalseString;
        }
        return TrueString;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
