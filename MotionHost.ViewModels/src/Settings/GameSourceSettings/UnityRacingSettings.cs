/*
 * Shared settings created on first Default access; the constructor names the storage file and the
 * cueing mode is overridden to Racing and excluded from JSON.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class UnityRacingSettings : GameSettings
{
    private static UnityRacingSettings? _default;

    public static UnityRacingSettings Default => _default ?? (_default = new UnityRacingSettings());

    public UnityRacingSettings() { StorageFileName = "UnityRacingSettings.json"; }
    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Racing;
}
