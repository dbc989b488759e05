namespace Emulator;

/// <summary>
/// The device the emulator plays in this session.
/// </summary>
public static class Host
{
    /// <summary>
    /// Serial number of the emulated device, chosen at startup from the calibration folder.
    /// </summary>
    public static string CurrentSN { get; set; } = "";
}
