// Stands in for the MahApps.Metro package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls;

/// <summary>The controls a <see cref="MetroWindow"/> shows beside its title, in a row.</summary>
public class WindowCommands : ItemsControl
{
    static WindowCommands()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(typeof(WindowCommands)));
    }
}
