/*
 * Maps a diagnostic level to one of four fixed colour brushes for XAML bindings, one-way only. The
 * brushes are created and frozen once for the whole type, so every binding shares the same
 * instances.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MotionHost.Diagnostics;

namespace MotionHost;

/// <summary>
/// Value 是 Nullable&lt;DiagnosticLevel&gt;
/// </summary>
public class DiagnosticLevelToBrushConverter : IValueConverter
{
    /// <summary>
    /// Public, so other code can reuse exactly the same brush objects that this converter returns.
    /// </summary>
    public static readonly SolidColorBrush Error   = new(Color.FromRgb(0xCD, 0x5C, 0x5C));
    public static readonly SolidColorBrush Warning = new(Color.FromRgb(0xE0, 0xA0, 0x30));
    public static readonly SolidColorBrush Ok      = new(Color.FromRgb(0x3C, 0xB3, 0x71));
    public static readonly SolidColorBrush Info    = new(Color.FromRgb(0x80, 0x80, 0x80));

    static DiagnosticLevelToBrushConverter()
    {
        // Freezing makes the shared brushes unmodifiable and usable from any thread. Without it,
        // one static instance could be changed by one consumer and affect all the others.
        Error.Freeze();
        Warning.Freeze();
        Ok.Freeze();
        Info.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, any non-DiagnosticLevel value, and any enum member other than Error, Warning or Ok
        // all fall through to the grey Info brush.
        return value is DiagnosticLevel level
            ? level switch
            {
                DiagnosticLevel.Error   => Error,
                DiagnosticLevel.Warning => Warning,
                DiagnosticLevel.Ok      => Ok,
                _                       => Info,
            }
            : Info;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
