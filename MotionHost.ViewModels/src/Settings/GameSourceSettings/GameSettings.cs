/*
 * Base for per-game settings stored through JsonStorage. Each one holds a CueingSetting and
 * reports a cueing mode, Flight unless overridden, that is never serialized.
 */
using MotionHost.ViewModels.Settings;
using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public abstract class GameSettings : JsonStorage
{
    [JsonIgnore] public virtual CueingMode CueingMode => CueingMode.Flight;
    public virtual void ResetCueingSetting() => CueingSetting = new CueingSetting();

    public CueingSetting CueingSetting { get; set; } = new();
}
