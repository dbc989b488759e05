/*
 * A single lazily created instance sets its storage file name; the cueing override returns Flight,
 * the same as GameSettings already does.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class P3Dv6Settings : GameSettings
{
    private static P3Dv6Settings? _default;

    public static P3Dv6Settings Default => _default ?? (_default = new P3Dv6Settings());

    public P3Dv6Settings() { StorageFileName = "P3Dv6Settings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Flight;
}
