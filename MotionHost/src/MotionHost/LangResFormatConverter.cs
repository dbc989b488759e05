using System.Globalization;
using System.Windows.Data;
using MotionHost.Core.Diagnostics;

namespace MotionHost;

/// <summary>
/// 把源的某个值用 ConverterParameter 指定的 LangRes key 取出来的格式串 func 一下（如 {0:N3} / {0:F2}）。
/// 单值 Convert：value 即 key 里的第一个参数；MultiBinding Convert：按 Bindings 的顺序作为 key 的参数
/// （如 {0:N3} {1:N3}）。key 找不到时退化为 key 本身，格式化失败时显示模板原文。
/// </summary>
public class LangResFormatConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Format(parameter, culture, value);

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        Format(parameter, culture, values);

    /// <summary>
    /// Single-value bindings arrive as a one-element args array, MultiBinding values in binding
    /// order.
    /// </summary>
    private static string Format(object parameter, CultureInfo culture, params object[] args)
    {
        if (parameter is not string key) return string.Join(" ", args);   // 兜底：未给 key 时退化为把所有 args 简单串接
        var tpl = DiagnosticText.Get(key, key);   // 缺项退化为 key 本身
        try
        {
            // With key "{0:N3} {1:N3}" and args 1.5, 2 under en-US this gives "1.500 2.000"; too
            // few args throws FormatException.
            return string.Format(culture, tpl, args);
        }
        catch (FormatException) { return tpl; }   // 模板/参数不匹配：显示模板原文
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
