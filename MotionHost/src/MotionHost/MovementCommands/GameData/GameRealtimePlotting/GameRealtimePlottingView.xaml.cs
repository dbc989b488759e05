/*
 * Hosts a message box viewer and a plot. Each time DataContext becomes a
 * GameRealtimePlottingViewModel, a fresh MessageBoxManager is created, assigned to that view model
 * and attached to the viewer. The button resets the plot's axes.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.Modules.GameData.ViewModels;
using MessageBox.Shared;
using MessageBox.WPF;

namespace MotionHost.MovementCommands.GameData.GameRealtimePlotting;

public partial class GameRealtimePlottingView : UserControl
{
    private readonly MessageBoxViewer _messageBoxViewer = new();

    public GameRealtimePlottingView()
    {
        InitializeComponent();
        ContentControl.Content = _messageBoxViewer;
        DataContextChanged += GameRealtimePlottingView_DataContextChanged;
    }

    private void GameRealtimePlottingView_DataContextChanged(
        object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is GameRealtimePlottingViewModel viewModel)
        {
            // A new manager is created on every such change and replaces whatever manager the view
            // model held before.
            viewModel.MessageBoxManager = new MessageBoxManager();
            _messageBoxViewer.Attach(viewModel.MessageBoxManager);
        }
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        // Acts on the model the plot is currently displaying, undoing any zoom or pan on all of
        // its axes.
        PlotView.ActualModel.ResetAllAxes();
    }
}
