namespace MotionHost.Core;

/// <summary>
/// Device types as devices report them (DeviceType in Hardware.json and in search replies). 0 and 1
/// are six-axis platforms.
/// </summary>
public static class DeviceTypes
{
    /// <summary>The four-axis platform (IPC); the 3D view shows it with FourAxisContainerView.</summary>
    public const int IPC = 4;

    /// <summary>The turntable.</summary>
    public const int Turntable = 7;

    /// <summary>The external I/O box; no platform reports it.</summary>
    public const int ExternalIO = 8;
}
