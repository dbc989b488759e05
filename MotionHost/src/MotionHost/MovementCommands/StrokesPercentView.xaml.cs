/*
 * Keeps a typed reference to the DataContext and calls Refresh on it whenever a range control's
 * value changes. If no StrokesPercentViewModel is bound, the change is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels.MovementCommands;

namespace MotionHost.MovementCommands;

/// <summary>
/// StrokesPercentView.xaml 的交互逻辑
/// </summary>
public partial class StrokesPercentView : UserControl
{
    private StrokesPercentViewModel? _strokesPercentViewModel;
    public StrokesPercentView()
    {
        InitializeComponent();
        DataContextChanged += StrokesPercentView_DataContextChanged;
    }

    private void StrokesPercentView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The `as` cast sets the field to null for any other DataContext, so a stale view model is
        // never refreshed.
        _strokesPercentViewModel = DataContext as StrokesPercentViewModel;
    }
    /// <summary>
    /// Refresh runs on every value change, including each step of a drag.
    /// </summary>
    private void RangeBase_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _strokesPercentViewModel?.Refresh();
    }
}
