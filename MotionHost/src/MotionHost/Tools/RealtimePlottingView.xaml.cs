/*
 * Hosts a message box viewer inside the plotting view and connects it to the view model's message
 * manager. The button resets the plot's axes.
 */
using System.Windows;
using MahApps.Metro.Controls;
using MessageBox.Shared;
using MessageBox.WPF;
using MotionHost.ViewModels.Tools;

namespace MotionHost.Tools;

/// <summary>
/// RealtimePlottingView.xaml 的交互逻辑
/// </summary>
public partial class RealtimePlottingView
{
    private readonly MessageBoxViewer _messageBoxViewer = new();

    public RealtimePlottingView()
    {
        InitializeComponent();
        // The viewer is created once per view, and each new view model is attached to it.
        ContentControl.Content = _messageBoxViewer;
        DataContextChanged += RealtimePlottingView_DataContextChanged;
    }

    private void RealtimePlottingView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is RealtimePlottingViewModel viewModel)
        {
            // Every time a matching DataContext is set, the view model gets a fresh manager, which
            // the viewer then attaches to.
            viewModel.MessageBoxManager = new MessageBoxManager();
            _messageBoxViewer.Attach(viewModel.MessageBoxManager);
        }
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        PlotView.ActualModel.ResetAllAxes();
    }
}
