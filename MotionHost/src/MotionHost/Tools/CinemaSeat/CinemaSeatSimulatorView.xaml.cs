/*
 * User control whose content comes entirely from its XAML.
 */
using System.Windows.Controls;

namespace MotionHost.Tools.CinemaSeat;

public partial class CinemaSeatSimulatorView : UserControl
{
    public CinemaSeatSimulatorView()
    {
        InitializeComponent();
    }
}
