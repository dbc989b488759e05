/*
 * Code-behind for the motion compensation window, a MahApps Metro window that only loads its XAML.
 */
using MahApps.Metro.Controls;

namespace MotionHost
{
    /// <summary>
    /// MotionCompensationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MotionCompensationWindow : MetroWindow
    {
        public MotionCompensationWindow()
        {
            InitializeComponent();
        }
    }
}
