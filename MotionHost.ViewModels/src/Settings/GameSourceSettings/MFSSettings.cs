/*
 * Lazily shared settings that name their storage file in the constructor and override the mode to
 * Flight, matching the base default.
 */
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class MFSSettings : GameSettings
{
    private static MFSSettings? _default;

    public static MFSSettings Default => _default ?? (_default = new MFSSettings());

    public MFSSettings() { StorageFileName = "MFSSettings.json"; }

    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Flight;
}
