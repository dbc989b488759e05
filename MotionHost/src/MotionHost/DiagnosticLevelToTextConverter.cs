/*
 * Turns a diagnostic level into a short localized label by looking up a resource key through
 * DiagnosticText.Get. Each call passes both a key and a built-in default text. The binding is
 * one-way only.
 */
using System.Globalization;
using System.Windows.Data;
using MotionHost.Core.Diagnostics;
using MotionHost.Diagnostics;

namespace MotionHost;

/// <summary>
/// Value 是 Nullable&lt;DiagnosticLevel&gt;：给出 Info/Ok/Warning/Error 的简短文字。
/// </summary>
public class DiagnosticLevelToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-level input takes the same Info key and default as an unlisted level, so the
        // label always matches the grey colour chosen by DiagnosticLevelToBrushConverter.
        return value is DiagnosticLevel level
            ? level switch
            {
                DiagnosticLevel.Error   => DiagnosticText.Get("LangResDiagLevelShortError", "异常"),
                DiagnosticLevel.Warning => DiagnosticText.Get("LangResDiagLevelShortWarning", "注意"),
                DiagnosticLevel.Ok      => DiagnosticText.Get("LangResDiagLevelShortOk", "正常"),
                _                       => DiagnosticText.Get("LangResDiagLevelShortInfo", "信息"),
            }
            : DiagnosticText.Get("LangResDiagLevelShortInfo", "信息");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
