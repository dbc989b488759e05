/*
 * Shared settings instance created on first access with its own storage file name; its Flight
 * override returns the same value as the base.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class Limits2Settings : GameSettings
{
    private static Limits2Settings? _default;

    public static Limits2Settings Default => _default ?? (_default = new Limits2Settings());

    public Limits2Settings() { StorageFileName = "Limits2Settings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Flight;
}
