/*
 * Code-behind for the simulator window; it only loads its XAML.
 */
using MahApps.Metro.Controls;

namespace MotionHost.Tools.MtcSimulator;

public partial class MtcSimulatorWindow : MetroWindow
{
    public MtcSimulatorWindow()
    {
        InitializeComponent();
    }
}
