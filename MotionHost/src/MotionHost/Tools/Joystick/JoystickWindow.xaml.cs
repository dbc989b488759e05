/*
 * Hosts a JoystickView. The view's close request closes the window, and the Closed event
 * deactivates the view so that its render hook stops and its view model disconnects.
 */
using MahApps.Metro.Controls;
using Serilog;
using System;
using System.Windows;

namespace MotionHost.Tools.Joystick;

public partial class JoystickWindow
{
    public JoystickWindow()
    {
        this.InitializeComponent();
        View.CloseRequested += (_, _) => Close();
        Log.Information("JoystickWindow Initialized Component.");
    }

    private void JoystickWindow_OnClosed(object? sender, EventArgs e)
    {
        View.Deactivate();
    }
}
