namespace MotionHost.Modules.Joystick.ViewModels;

/// <summary>A device link whose connection state the joystick window follows by property name.</summary>
public interface IClient
{
    bool IsConnected { get; }

    bool IsConnecting { get; }
}
