/*
 * Builds the view from its XAML with no extra code-behind logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost.MovementCommands;

/// <summary>
/// SeaWaveView.xaml 的交互逻辑
/// </summary>
public partial class SeaWaveView : UserControl
{
    public SeaWaveView()
    {
        InitializeComponent();
    }
}
