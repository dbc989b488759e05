using System.Windows.Controls;

namespace MotionHost;

/// <summary>
/// DeviceSelectorView.xaml 的交互逻辑
/// </summary>
public partial class DeviceSelectorView : UserControl
{
    /// <summary>
    /// Builds the visual tree from the XAML; named elements are null until this runs.
    /// </summary>
    public DeviceSelectorView()
    {
        InitializeComponent();
    }
}
