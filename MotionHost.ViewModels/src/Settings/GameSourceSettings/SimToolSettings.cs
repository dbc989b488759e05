/*
 * Holds the settings for the SimTool game source in their own JSON file: an endpoint address and
 * port, per-axis game limits and the inherited cueing setting. With no CueingMode override, the
 * base Flight mode applies.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class SimToolSettings : GameSettings
{

    private static SimToolSettings? _default;

    public static SimToolSettings Default => _default ?? (_default = new SimToolSettings());

    public string SimToolIP { get; set; } = "127.0.0.1";

    public int SimToolPort { get; set; } = 10060;


    public float GameLimitRoll { get; set; } = 180;

    public float GameLimitPitch { get; set; } = 180;
    
    /// <summary>
    /// Heave, sway and surge default far below the 180 of the rotational axes.
    /// </summary>
    public float GameLimitHeave { get; set; } = 10;

    public float GameLimitYaw { get; set; } = 180;
    
    
    public float GameLimitSway { get; set; } = 5;
    
    public float GameLimitSurge { get; set; } = 5;

    /// <summary>
    /// The reset values repeat the property initializers above, so a default changed in one place
    /// must also be changed in the other.
    /// </summary>
    public override void ResetCueingSetting()
    {
        base.ResetCueingSetting();
        // These writes restore this instance's own IP, port and limits to their defaults.
        SimToolIP              = "127.0.0.1";
        SimToolPort            = 10060;
        GameLimitRoll          = 180;
        GameLimitPitch         = 180;
        GameLimitHeave         = 10;
        GameLimitYaw           = 180;
        GameLimitSway          = 5;
        GameLimitSurge         = 5;
    }

    public SimToolSettings() { StorageFileName = "SimToolSettings.json"; }

}
