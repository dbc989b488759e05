/*
 * Metro-styled window whose content comes entirely from its XAML.
 */
using MahApps.Metro.Controls;

namespace MotionHost.Tools.ActuatorLoadReports;

public partial class ActuatorLoadReportsWindow : MetroWindow
{
    public ActuatorLoadReportsWindow()
    {
        InitializeComponent();
    }
}
