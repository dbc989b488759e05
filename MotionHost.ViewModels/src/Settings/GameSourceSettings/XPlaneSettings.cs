/*
 * Settings created once on first access, naming their storage file; the Flight override repeats
 * the base default and is skipped by JSON.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class XPlaneSettings : GameSettings
{
    private static XPlaneSettings? _default;
    public static XPlaneSettings Default => _default ?? (_default = new XPlaneSettings());
    public XPlaneSettings() { StorageFileName = "XPlaneSettings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Flight;
}
