// Stands in for the MessageBox.WPF package here; it is not that package. Written from how MotionHost uses it.
using System.Windows;

// Themes/Generic.xaml holds the viewer's default template.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
