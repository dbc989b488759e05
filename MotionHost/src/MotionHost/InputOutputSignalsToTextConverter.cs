/*
 * Two one-way WPF value converters turn InputSignals or OutputSignals enum values into display
 * text. They look up a localized string keyed by the enum name and fall back to the raw name. Both
 * use the same key prefix, so input and output signals share one resource naming scheme.
 */
using System;
using MotionHost.Core;
using MotionHost.ViewModels.Settings;

namespace MotionHost;

public class InputSignalsToTextConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Shared instance, so bindings can reference one converter without declaring their own.
    /// </summary>
    public static readonly InputSignalsToTextConverter Default = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null or a value of any other type yields an empty string rather than an exception.
        if (value is not InputSignals inputSignals)
        {
            return string.Empty;
        }

        // For a value named X the key is "LangResIOSignalX"; if no lookup delegate is registered,
        // the null-conditional call yields null.
        var resource = ResourcesProvider.GetResource?.Invoke($"LangResIOSignal{inputSignals}");
        // A missing resource or a non-string resource falls back to the enum name.
        return resource as string ?? inputSignals.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Text cannot be turned back into a signal, so these converters only suit one-way
        // bindings.
        throw new NotSupportedException();
    }
}

public class OutputSignalsToTextConverter : System.Windows.Data.IValueConverter
{
    public static readonly OutputSignalsToTextConverter Default = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not OutputSignals inputSignals)
        {
            return string.Empty;
        }

        var resource = ResourcesProvider.GetResource?.Invoke($"LangResIOSignal{inputSignals}");
        return resource as string ?? inputSignals.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
