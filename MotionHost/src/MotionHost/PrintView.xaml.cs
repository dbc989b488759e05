/*
 * Code-behind for the print view; the constructor passes InitializeComponent to
 * StartupTimer.Measure under a labelled entry.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels;

namespace MotionHost;

public partial class PrintView : UserControl
{
    public PrintView()
    {
        StartupTimer.Measure("  ├ PrintView ctor", InitializeComponent);
    }
}
