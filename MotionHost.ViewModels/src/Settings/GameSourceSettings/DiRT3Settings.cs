/*
 * Lazily shared settings instance that sets its own storage file name and overrides the cueing
 * mode to Racing, which is kept out of JSON.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class DiRT3Settings : GameSettings
{
    private static DiRT3Settings? _default;

    public static DiRT3Settings Default => _default ?? (_default = new DiRT3Settings());

    public DiRT3Settings() { StorageFileName = "DiRT3Settings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Racing;
}
