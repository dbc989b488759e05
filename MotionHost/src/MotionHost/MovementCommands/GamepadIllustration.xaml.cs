using System.Windows.Controls;

namespace MotionHost.MovementCommands;
/// <summary>
/// Interaction logic for GamepadIllustration.xaml
/// </summary>
public partial class GamepadIllustration : UserControl
{
    public GamepadIllustration()
    {
        InitializeComponent();
    }
}
