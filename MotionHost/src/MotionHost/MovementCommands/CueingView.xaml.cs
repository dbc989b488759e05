using System.Windows.Controls;

namespace MotionHost.MovementCommands;

/// <summary>
/// Interaction logic for CueingView.xaml
/// </summary>
public partial class CueingView : UserControl
{
    public CueingView()
    {
        InitializeComponent();
    }
}
