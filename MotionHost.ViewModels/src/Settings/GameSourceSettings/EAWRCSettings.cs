/*
 * A single shared instance, created on first access, names its storage file and switches cueing to
 * Racing, a computed value JSON ignores.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class EAWRCSettings : GameSettings
{
    private static EAWRCSettings? _default;

    public static EAWRCSettings Default => _default ?? (_default = new EAWRCSettings());

    public EAWRCSettings() { StorageFileName = "EAWRCSettings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Racing;
}
