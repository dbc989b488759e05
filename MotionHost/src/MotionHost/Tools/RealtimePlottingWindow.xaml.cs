/*
 * Keeps one plotting window alive and reuses it. Closing cancels and hides the window, and the
 * view model is cleared and marked inactive. Becoming visible marks it active again.
 */
using System.ComponentModel;
using MahApps.Metro.Controls;
using Prism.Navigation.Regions;
using MotionHost.ViewModels.Tools;

namespace MotionHost.Tools;

/// <summary>
/// RealtimePlottingWindow.xaml 的交互逻辑
/// </summary>
public partial class RealtimePlottingWindow
{
    private readonly RealtimePlottingViewModel _realtimePlottingViewModel;

    public RealtimePlottingWindow(IRegionManager regionManager, RealtimePlottingViewModel realtimePlottingViewModel)
    {
        _realtimePlottingViewModel = realtimePlottingViewModel;

        InitializeComponent();

        IsVisibleChanged += RealtimePlottingWindow_IsVisibleChanged;

        // Prism creates RealtimePlottingView inside the region named "RealtimePlottingRegion" when
        // that region appears in this window's XAML.
        regionManager.RegisterViewWithRegion("RealtimePlottingRegion", typeof(RealtimePlottingView));
    }

    private void RealtimePlottingWindow_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible sets the flag; hiding is handled in OnClosing instead.
        if (IsVisible)
        {
            _realtimePlottingViewModel.ViewActivated = true;
        }
    }

    private void RealtimePlottingWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancelling the close keeps the window and its view model for reuse, so the next show
        // needs no new window.
        e.Cancel = true;
        Hide();
        _realtimePlottingViewModel.Clear();
        _realtimePlottingViewModel.ViewActivated = false;
    }
}
