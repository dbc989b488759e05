// Stands in for the Prism.Wpf package here; it is not Prism. Written from how MotionHost uses it.
using System.Windows.Markup;

// The prefix the XAML files map (xmlns:prism): the region attached properties and the view model locator.
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Navigation.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
