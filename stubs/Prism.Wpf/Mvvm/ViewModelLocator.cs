// Stands in for the Prism.Wpf package here; it is not Prism. Written from how MotionHost uses it.
using System.Windows;

namespace Prism.Mvvm;

/// <summary>
/// The attached property AutoWireViewModel: set to true on a view, it gives the view the view
/// model <see cref="ViewModelLocationProvider"/> finds for it as DataContext.
/// </summary>
public static class ViewModelLocator
{
    public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
        "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

    public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);

    public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

    private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if ((bool?)e.NewValue == true)
            ViewModelLocationProvider.AutoWireViewModelChanged(d, static (view, viewModel) => ((FrameworkElement)view).DataContext = viewModel);
    }
}
