/*
 * Code-behind for the sine actuator view; its constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost
{
     public partial class SineActuatorView : UserControl
    {
        public SineActuatorView()
        {
            InitializeComponent();
        }
    }
}
