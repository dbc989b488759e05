/*
 * Code-behind for the MTC settings view; it only loads the view's XAML.
 */
using System.Windows.Controls;
using MotionHost.ViewModels.Settings;

namespace MotionHost
{
    /// <summary>
    /// MtcSettingsView.xaml 的交互逻辑
    /// </summary>
    public partial class MtcSettingsView : UserControl
    {
        public MtcSettingsView()
        {
            InitializeComponent();
        }
    }
}
