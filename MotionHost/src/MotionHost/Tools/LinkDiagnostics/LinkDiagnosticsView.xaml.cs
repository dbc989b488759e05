/*
 * Code-behind for the link diagnostics control: when the control unloads, it deactivates its view
 * model if the DataContext is a LinkDiagnosticsViewModel.
 */
using System.Windows;
using MotionHost.ViewModels.Tools;
using System.Windows.Controls;

namespace MotionHost.Tools.LinkDiagnostics;

/// <summary>
/// LinkDiagnosticsView.xaml 的交互逻辑
/// </summary>
public partial class LinkDiagnosticsView : UserControl
{
    public LinkDiagnosticsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Unloading is the point where deactivation happens; any other DataContext type is ignored.
    /// </summary>
    private void LinkDiagnosticsView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        (DataContext as LinkDiagnosticsViewModel)?.Deactivate();
    }
}
