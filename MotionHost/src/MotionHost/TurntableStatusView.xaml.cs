/*
 * Code-behind for the turntable status view; its constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost
{
    /// <summary>
    /// TurntableStatusView.xaml 的交互逻辑
    /// </summary>
    public partial class TurntableStatusView : UserControl
    {
        public TurntableStatusView()
        {
            InitializeComponent();
        }
    }
}
