/*
 * Shared settings created on first Default access; the constructor sets the storage file name and
 * the cueing mode is overridden to Racing.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class FH5Settings : GameSettings
{
    private static FH5Settings? _default;

    public static FH5Settings Default => _default ?? (_default = new FH5Settings());

    public FH5Settings() { StorageFileName = "FH5Settings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Racing;
}
