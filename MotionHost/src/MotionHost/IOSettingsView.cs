/*
 * Code-behind for an input/output settings panel that only loads its layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost;

public partial class IOSettingsView : UserControl
{
    public IOSettingsView()
    {
        InitializeComponent();
    }
}
