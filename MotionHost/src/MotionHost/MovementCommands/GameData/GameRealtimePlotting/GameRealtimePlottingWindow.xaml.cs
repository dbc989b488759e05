/*
 * Keeps one plotting window reusable across closes: closing hides it, clears the view model's data
 * and marks it inactive, and showing it again marks it active. The constructor also registers the
 * plotting view with a named Prism region.
 */
using System.ComponentModel;
using System.Windows;
using MahApps.Metro.Controls;
using MotionHost.Modules.GameData.ViewModels;
using Prism.Navigation.Regions;

namespace MotionHost.MovementCommands.GameData.GameRealtimePlotting;

public partial class GameRealtimePlottingWindow : MetroWindow
{
    private readonly GameRealtimePlottingViewModel _gameRealtimePlottingViewModel;

    public GameRealtimePlottingWindow(IRegionManager regionManager, GameRealtimePlottingViewModel gameRealtimePlottingViewModel)
    {
        _gameRealtimePlottingViewModel = gameRealtimePlottingViewModel;
        InitializeComponent();
        this.IsVisibleChanged += GameRealtimePlottingWindow_IsVisibleChanged;
        regionManager.RegisterViewWithRegion("GameRealtimePlottingRegion", typeof(GameRealtimePlottingView));
    }

    private void GameRealtimePlottingWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The event also fires on hiding, so only the shown case is handled here.
        if (this.IsVisible)
        {
            _gameRealtimePlottingViewModel.ViewActivated = true;
        }
    }

    private void GameRealtimePlottingWindow_OnClosing(object? sender, CancelEventArgs? e)
    {
        // Cancelling the close keeps this instance alive, because a closed WPF window cannot be
        // shown again.
        e!.Cancel = true;
        this.Hide();
        _gameRealtimePlottingViewModel.Clear();
        _gameRealtimePlottingViewModel.ViewActivated = false;
    }
}
