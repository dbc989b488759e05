/*
 * Code-behind for the maintenance window: closing the window stops any jog in progress on the
 * hosted View control.
 */
using System;
using MahApps.Metro.Controls;

namespace MotionHost.Tools.Maintenance;

/// <summary>
/// MaintenanceWindow.xaml 的交互逻辑
/// </summary>
public partial class MaintenanceWindow
{
    public MaintenanceWindow()
    {
        InitializeComponent();
    }

    private void MaintenanceWindow_OnClosed(object? sender, EventArgs e)
    {
        // Closed fires for every way the window can close, so the jog is aborted each time.
        View.AbortJog();
    }
}
