/*
 * Code-behind for the step signal view; its constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost
{
      public partial class StepSignalView : UserControl
    {
        public StepSignalView()
        {
            InitializeComponent();
        }
    }
}
