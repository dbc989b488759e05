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
    
    public float GameLimitHeave { get; set; } = 10;

    public float GameLimitYaw { get; set; } = 180;
    
    
    public float GameLimitSway { get; set; } = 5;
    
    public float GameLimitSurge { get; set; } = 5;

    public override void ResetCueingSetting()
    {
        base.ResetCueingSetting();
        // These writes go to the shared Default instance rather than this one, so resetting any
        // other instance leaves its own IP, port and limits unchanged.
        Default.SimToolIP              = "127.0.0.1";
        Default.SimToolPort            = 10060;
        Default.GameLimitRoll          = 180;
        Default.GameLimitPitch         = 180;
        Default.GameLimitHeave         = 10;
        Default.GameLimitYaw           = 180;
        Default.GameLimitSway          = 5;
        Default.GameLimitSurge         = 5;
    }

    public SimToolSettings() { StorageFileName = "SimToolSettings.json"; }

}
