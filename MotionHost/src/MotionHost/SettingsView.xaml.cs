/*
 * Code-behind for the settings view; it only loads its markup and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost
{
    /// <summary>
    /// SettingsView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
