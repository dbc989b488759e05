/*
 * Metro-styled window whose content comes entirely from its XAML.
 */
using MahApps.Metro.Controls;

namespace MotionHost.Tools.CinemaSeat;

public partial class CinemaSeatSimulatorWindow : MetroWindow
{
    public CinemaSeatSimulatorWindow()
    {
        InitializeComponent();
    }
}
