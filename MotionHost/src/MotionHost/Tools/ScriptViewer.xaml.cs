/*
 * Code-behind for the script viewer: it caches the view model from its DataContext, resets the
 * plot's axes on request, and passes toggle changes to the view model.
 */
using System.Windows;
using MotionHost.ViewModels.Tools;

namespace MotionHost.Tools;

/// <summary>
/// ScriptViewer.xaml 的交互逻辑
/// </summary>
public partial class ScriptViewer
{
    private ScriptViewerViewModel? _vm;

    public ScriptViewer()
    {
        InitializeComponent();
        DataContextChanged += ScriptViewer_DataContextChanged;
    }

    private void ScriptViewer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is ScriptViewerViewModel viewModel)
        {
            _vm = viewModel;
        }
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        PlotView.ActualModel.ResetAllAxes();
        // The false argument redraws the plot with the reset axes without updating its data.
        PlotView.ActualModel.InvalidatePlot(false);
    }

    private void ToggleSwitch_OnToggled(object sender, RoutedEventArgs e)
    {
        // If no ScriptViewerViewModel has been set yet, the toggle is ignored.
        _vm?.ToggleSwitchChanged();
    }
}
