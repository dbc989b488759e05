/*
 * Code-behind for the motion compensation view; it only loads the view's XAML.
 */
using System.Windows.Controls;

namespace MotionHost
{
    /// <summary>
    /// MotionCompensationView.xaml 的交互逻辑
    /// </summary>
    public partial class MotionCompensationView : UserControl
    {
        public MotionCompensationView()
        {
            InitializeComponent();
        }
    }
}
