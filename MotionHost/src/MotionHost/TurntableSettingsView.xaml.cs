/*
 * Code-behind for the turntable settings view; the constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost
{
    public partial class TurntableSettingsView : UserControl
    {
        public TurntableSettingsView()
        {
            InitializeComponent();
            
        }
    }
}
