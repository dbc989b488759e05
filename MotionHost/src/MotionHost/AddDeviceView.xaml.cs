/*
 * Code-behind whose only work is loading the view's markup.
 */
using System.Windows.Controls;

namespace MotionHost
{
    public partial class AddDeviceView : UserControl
    {
        public AddDeviceView()
        {
            InitializeComponent();
        }
    }
}
