// Stands in for the OxyPlot.Wpf package here; it is not that package. Written from how MotionHost uses it.
using System.Windows.Markup;

// The prefix the XAML files map (xmlns:oxy).
[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
