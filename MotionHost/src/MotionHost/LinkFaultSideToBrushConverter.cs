/*
 * Maps a link fault side to a colour brush for one-way XAML bindings. The four brushes are private
 * and frozen once for the type. Network and Host reuse the same colour values as the Error and
 * Warning brushes in DiagnosticLevelToBrushConverter, and Unknown matches its Info grey.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MotionHost.Core.Diagnostics;

namespace MotionHost;

/// <summary>
/// Value 是 Nullable&lt;LinkFaultSide&gt;。<see cref="LinkFaultSide.Unknown"/> 给灰（与"未诊断"缺省一致），
/// 网络断的红，主机侧的橙，设备侧的蓝（"性质倾向不同"的提示：橙偏软件/协议，蓝偏 FW/硬件——仅帮助判断，非确定结论）。
/// </summary>
public class LinkFaultSideToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Network = new(Color.FromRgb(0xCD, 0x5C, 0x5C));
    private static readonly SolidColorBrush Host    = new(Color.FromRgb(0xE0, 0xA0, 0x30));
    private static readonly SolidColorBrush Device  = new(Color.FromRgb(0x6A, 0x8C, 0xC8));
    private static readonly SolidColorBrush Unknown = new(Color.FromRgb(0x80, 0x80, 0x80));

    static LinkFaultSideToBrushConverter()
    {
        // Frozen brushes cannot be modified and may be shared across threads, which lets every
        // binding reuse these four static instances.
        Network.Freeze();
        Host.Freeze();
        Device.Freeze();
        Unknown.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null and any value that is not a LinkFaultSide get the grey Unknown brush, as do enum
        // members outside the three listed.
        return value is LinkFaultSide side
            ? side switch
            {
                LinkFaultSide.Network => Network,
                LinkFaultSide.Host    => Host,
                LinkFaultSide.Device  => Device,
                _                     => Unknown,
            }
            : Unknown;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
