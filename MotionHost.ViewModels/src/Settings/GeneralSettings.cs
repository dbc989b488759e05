/*
 * Defines the helix geometry values and MainSettings, the app preferences persisted as
 * MainSettings.json through JsonStorage. These cover view visibility flags, the monitor endpoint,
 * language, recording folder, Z-axis angle and the saved RRP sets. Default constructs the instance
 * on first access without loading it, so values stay at their initializers until something loads
 * them. View models such as the 3D containers write single flags here and then call Save.
 */
using MotionHost.ViewModels.Settings;
using MotionHost.Core;
using Serilog;

namespace MotionHost.ViewModels.Settings;

/// <summary>
/// Holds six geometry lengths nested in MainSettings. The JSON key HelixSetting is what
/// LegacySettingsMigration looks for to recognise this program's settings file.
/// </summary>
public class HelixSetting
{
    public float MotionLongSide { get; set; } = 1200;
    public float MotionShortSide { get; set; } = 250;
    public float BaseLongSide { get; set; } = 1600;
    public float BaseShortSide { get; set; } = 250;
    public float ZeroLength { get; set; } = 550;
    public float MaxStroke { get; set; } = 450;
}

public class MainSettings : JsonStorage
{
    public MainSettings() => StorageFileName = "MainSettings.json";
    private static MainSettings? _default;

    /// <summary>
    /// This property is settable and the class is not marked for populate handling, so a load
    /// replaces this object rather than filling it.
    /// </summary>
    public HelixSetting HelixSetting { get; set; } = new();
    public bool IsDOFViewsVisible { get; set; } = true;
    public bool IsActuatorViewsVisible { get; set; } = true;
    public bool IsOnboardIOViewVisible { get; set; } = true;
    public bool IsTurntableVisible { get; set; }
    public bool IsTurntableViewVisible { get; set; } = true;
    public bool IsActuatorSpeedVisible { get; set; }
    public bool IsExternalIOViewVisible { get; set; } = true;
    public bool IsMtcViewVisible { get; set; } = true;
    public bool IsPrintViewVisible { get; set; } = true;
    public bool IsModelVisible { get; set; } = true; // Set the default value to true
    public int MonitorPort { get; set; } = 10386;
    public string MonitorIp { get; set; } = "127.0.0.1";

    public bool ShowAdvancedFeatures { get; set; }
    public bool ShowControlWordAndManualCommand { get; set; }
    public bool UseCustomLayoutMode { get; set; }
    public bool GameDataMonitor { get; set; }
    /// <summary>
    /// An empty string is the unset value for both language and recording folder.
    /// </summary>
    public string Lang { get; set; } = string.Empty;
    public string RecordingDirectory { get; set; } = string.Empty;

    public float ZAxisAngle { get; set; }

    public bool ScriptsMigrated { get; set; }

    public bool IsRecordPanelVisible { get; set; } = true;

    /// <summary>
    /// The RRP sets the user saved (six values each); the all-zero default is not stored.
    /// </summary>
    public List<float[]> RRPList { get; set; } = [];

    /// <summary>
    /// Unlike ExternalIOSettings and TurntableSettings, this uses plain construction, not
    /// CreateLoaded.
    /// </summary>
    public static MainSettings Default => _default ??= new MainSettings();
}
