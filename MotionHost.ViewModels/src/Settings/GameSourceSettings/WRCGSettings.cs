/*
 * Lazily shared instance with its own storage file name and a Racing cueing mode, computed rather
 * than serialized.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class WRCGSettings : GameSettings
{
    private static WRCGSettings? _default;

    public static WRCGSettings Default => _default ?? (_default = new WRCGSettings());

    public WRCGSettings() { StorageFileName = "WRCGSettings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Racing;
}
