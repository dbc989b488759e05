using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels;

namespace MotionHost;

/// <summary>
/// Interaction logic for RRPSettingView.xaml
/// </summary>
public partial class RRPSettingView : UserControl
{
    /// <summary>
    /// Cached typed view model; stays null when the DataContext is anything else, and removal then
    /// does nothing.
    /// </summary>
    private RRPSettingViewModel? _rrpSettingViewModel;

    public RRPSettingView()
    {
        InitializeComponent();

        DataContextChanged += RRPSettingView_DataContextChanged;
    }

    /// <summary>
    /// Refreshed on every DataContext change so a replaced or cleared context never keeps a stale
    /// view model.
    /// </summary>
    private void RRPSettingView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is RRPSettingViewModel viewModel)
        {
            _rrpSettingViewModel = viewModel;
        }
        else
        {
            _rrpSettingViewModel = null;
        }
    }

    /// <summary>
    /// Only a click whose original source is a Button bound to a device item removes that item;
    /// other clicks in the list are ignored.
    /// </summary>
    private void ComboBoxDevicesList_OnClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is Button { DataContext: RRPSettingItem item })
        {
            _rrpSettingViewModel?.Remove(item);
        }
    }

    /// <summary>Adds the six values entered as a new set (or picks the listed set that equals it).</summary>
    private void AddButton_OnClick(object sender, RoutedEventArgs e)
    {
        _rrpSettingViewModel?.AddNew();
    }
}
