/*
 * One-way WPF value converter that turns a float array into one string, each element formatted to
 * two decimals and joined by six spaces; any other value passes through unchanged, and converting
 * back is skipped.
 */
using System.Globalization;
using System.Windows.Data;

namespace MotionHost;

public class FloatArrayToStringConverter : IValueConverter
    {
        // 将 float[] 转换为 string（用于显示）
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is float[] floatArray)
            {
                // 保留两位小数
                return string.Join("      ", floatArray.Select(v => v.ToString("F2")));
            }
            return value;
        }

        // 不支持从 string 转换回 float[]，返回 DoNothing
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
