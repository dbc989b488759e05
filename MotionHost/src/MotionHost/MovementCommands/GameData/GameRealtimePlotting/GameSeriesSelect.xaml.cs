/*
 * Passes series toggle-switch changes to the plotting view model, which it takes from its own data
 * context whenever that changes.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MotionHost.Modules.GameData.ViewModels;

namespace MotionHost.MovementCommands.GameData.GameRealtimePlotting;

public partial class GameSeriesSelect : UserControl
{
    private GameRealtimePlottingViewModel? _gameRealtimePlottingViewModel;

    public GameSeriesSelect()
    {
        InitializeComponent();
        this.DataContextChanged += SeriesSelect_DataContextChanged;
    }

    private void SeriesSelect_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A data context of another type keeps the earlier view model.
        if (this.DataContext is GameRealtimePlottingViewModel viewModel)
        {
            _gameRealtimePlottingViewModel = viewModel;
        }
    }

    private void SeriesSelect_OnToggled(object sender, RoutedEventArgs e)
    {
        // Toggles are ignored until a plotting view model has arrived, and when a switch's data
        // context is not a series entry.
        if (sender is ToggleSwitch toggleSwitch && toggleSwitch.DataContext is GameSeriesSwitch gameSeriesSwitch)
        {
            _gameRealtimePlottingViewModel?.ToggleSwitchChanged(gameSeriesSwitch);
        }
    }
}
