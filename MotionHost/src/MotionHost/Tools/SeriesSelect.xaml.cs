/*
 * Series selection control: each ToggleSwitch bound to a SeriesSwitch item passes that item to the
 * cached plotting view model when toggled.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MotionHost.ViewModels.Tools;

namespace MotionHost.Tools;

/// <summary>
/// SeriesSelect.xaml 的交互逻辑
/// </summary>
public partial class SeriesSelect
{
    private RealtimePlottingViewModel? _realtimePlottingViewModel;
    
    public SeriesSelect()
    {
        InitializeComponent();
        DataContextChanged += SeriesSelect_DataContextChanged;
    }

    private void SeriesSelect_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is RealtimePlottingViewModel vm)
        {
            _realtimePlottingViewModel = vm;
        }
    }

    private void SeriesSelect_OnToggled(object sender, RoutedEventArgs e)
    {
        // Each switch's DataContext is its own SeriesSwitch item, so that item names the series
        // that changed; switches bound to anything else are ignored.
        if (sender is ToggleSwitch { DataContext: SeriesSwitch item })
        {
            _realtimePlottingViewModel?.ToggleSwitchChanged(item);
        }
    }
}
