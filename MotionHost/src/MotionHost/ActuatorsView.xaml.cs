/*
 * Code-behind that only loads the view's markup-defined content.
 */
using System.Windows.Controls;

namespace MotionHost
{
    public partial class ActuatorsView : UserControl
    {
        public ActuatorsView()
        {
            InitializeComponent();
        }
    }
}
