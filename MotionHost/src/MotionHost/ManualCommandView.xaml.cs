/*
 * Code-behind for the manual command view; it only loads the view's XAML.
 */
using System.Windows.Controls;

namespace MotionHost
{
    /// <summary>
    /// ManualCommandView.xaml 的交互逻辑
    /// </summary>
    public partial class ManualCommandView : UserControl
    {
        public ManualCommandView()
        {
            InitializeComponent();
        }
    }
}
