extern alias MotionHostApp;

using MotionHostApp::MotionHost;
using MotionHost.Modules.Gamepad.ViewModels;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.RecordPlay;
using MotionHost.ViewModels.ThreeD;

namespace MotionHost.Tests.MotionHostApp;

/// <summary>
/// Which view model an auto-wired view gets (the App hands ViewModelLocation to Prism's view
/// model locator; that locator is WPF-bound, so the rule is tested here by view name).
/// </summary>
public sealed class ViewModelLocationTests
{
    [Fact]
    public void A_view_gets_the_view_model_named_after_it_wherever_that_lives()
    {
        Assert.Equal(typeof(P2PViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.MovementCommands.P2PView"));
        Assert.Equal(typeof(StatusBarViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.StatusBarView"));
        Assert.Equal(typeof(SixDof3DContainerViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.ThreeD.SixDof3DContainerView"));
        Assert.Equal(typeof(GamepadViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.MovementCommands.GamepadView"));
        Assert.Equal(typeof(MtcStatusViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.MtcStatusView"));
        // A window's view model is its name plus "ViewModel", here one of MotionHost's own, found
        // among its view types that cannot load without WPF.
        Assert.Equal(typeof(MotionHostApp::MotionHost.MainWindowViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.MainWindow"));
    }

    [Fact]
    public void Views_named_otherwise_than_their_view_model_are_mapped_and_a_view_without_one_gets_none()
    {
        Assert.Equal(typeof(DesktopMainViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.MainView"));
        Assert.Equal(typeof(RecordingPaneViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.RecordPlay.RecordingView"));
        Assert.Equal(typeof(TftpSettingsViewModel), ViewModelLocation.ViewModelTypeFor("MotionHost.TFTPSettingsView"));
        Assert.Equal("TwinCatSettingsViewModel", ViewModelLocation.ViewModelNameFor("TwinCATSettingsView"));
        Assert.Null(ViewModelLocation.ViewModelTypeFor("MotionHost.LoadingView"));
    }
}
