/*
 * Turns a link fault side into display text by delegating to LinkFaultSideText.Describe. It is
 * one-way only.
 */
using System.Globalization;
using System.Windows.Data;
using MotionHost.Core.Diagnostics;

namespace MotionHost;

/// <summary>
/// Value 是 Nullable&lt;LinkFaultSide&gt;
/// </summary>
public class LinkFaultSideToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        LinkFaultSideText.Describe((value as LinkFaultSide?).GetValueOrDefault());

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
