/*
 * Code-behind for the signal script window; it only loads its XAML.
 */
using MahApps.Metro.Controls;

namespace MotionHost.Tools.Signal;

public partial class SignalScriptWindow : MetroWindow
{
    public SignalScriptWindow()
    {
        InitializeComponent();
    }
}
