using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

/// <summary>
/// Sets no StorageFileName, so it keeps whatever default JsonStorage gives; the cueing mode stays
/// the base Flight.
/// </summary>
public class AssettoCorsaSettings : GameSettings
{
    private static AssettoCorsaSettings? _default;

    public static AssettoCorsaSettings Default => _default ?? (_default = new AssettoCorsaSettings());

    public AssettoCorsaSettings() { StorageFileName = "AssettoCorsaSettings.json"; }

    /// <summary>
    /// Declared JsonIgnore so the cueing mode comes only from the type and is never read from or
    /// written to the stored file.
    /// </summary>
    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Racing;
}
