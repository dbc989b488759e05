/*
 * MahApps Metro window whose content and behavior come entirely from its XAML.
 */
using MahApps.Metro.Controls;

namespace MotionHost.Tools.Signal
{
    /// <summary>
    /// SignalWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SignalWindow :MetroWindow
    {
        public SignalWindow()
        {
            InitializeComponent();
        }
    }
}
