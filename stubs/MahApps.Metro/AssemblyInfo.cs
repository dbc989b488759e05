// Stands in for the MahApps.Metro package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows;
using System.Windows.Markup;

// The prefix the XAML files map (xmlns:mah).
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]
// Themes/Generic.xaml holds the default styles of MetroWindow and WindowCommands.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
