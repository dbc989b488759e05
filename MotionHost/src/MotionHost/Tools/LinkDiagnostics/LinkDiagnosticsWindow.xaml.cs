/*
 * Code-behind for the link diagnostics window: once the window has loaded, it activates its
 * LinkDiagnosticsViewModel DataContext.
 */
using System.Windows;
using MotionHost.ViewModels.Tools;
using MahApps.Metro.Controls;

namespace MotionHost.Tools.LinkDiagnostics;

/// <summary>
/// LinkDiagnosticsWindow.xaml 的交互逻辑
/// </summary>
public partial class LinkDiagnosticsWindow : MetroWindow
{
    public LinkDiagnosticsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Activation waits for Loaded; a missing or differently typed DataContext skips it.
    /// </summary>
    private void LinkDiagnosticsWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        (DataContext as LinkDiagnosticsViewModel)?.Activate();
    }
}
