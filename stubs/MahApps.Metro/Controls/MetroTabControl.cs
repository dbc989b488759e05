// Stands in for the MahApps.Metro package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows.Controls;

namespace MahApps.Metro.Controls;

/// <summary>A tab control, drawn as the plain one.</summary>
public class MetroTabControl : TabControl
{
}
