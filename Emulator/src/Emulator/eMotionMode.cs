namespace Emulator;

/// <summary>
/// The motion a running emulator carries out, latched from the first message ID seen in Running
/// until it returns to None.
/// </summary>
public enum eMotionMode
{
    None,
    Translation,
    OnlyRoll,
    Ptp,
    Sine,
    Actuator,
    ActuatorSine,
    Playback,
}
