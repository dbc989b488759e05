// Stands in for the HelixToolkit.Wpf package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows.Markup;

// The prefix the XAML files map (xmlns:helix, xmlns:h).
[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
