/*
 * Code-behind for a firmware update control that loads its XAML layout and subscribes a handler to
 * DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost;

/// <summary>
/// FirmwareUpdateView.xaml 的交互逻辑
/// </summary>
public partial class FirmwareUpdateView : UserControl
{
    public FirmwareUpdateView()
    {
        InitializeComponent();

        DataContextChanged += FirmwareUpdateView_DataContextChanged;
    }

    private void FirmwareUpdateView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
    }
}
