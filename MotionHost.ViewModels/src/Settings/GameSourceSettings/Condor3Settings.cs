using MotionHost.Cueing;
using System.Text.Json.Serialization;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class Condor3Settings : GameSettings
{
    private static Condor3Settings? _default;

    /// <summary>
    /// Lazily created on first use without a lock; two threads racing here could each build an
    /// instance.
    /// </summary>
    public static Condor3Settings Default => _default ?? (_default = new Condor3Settings());

    public Condor3Settings() { StorageFileName = "Condor3Settings.json"; }

    /// <summary>
    /// Flight mode: the base already returns Flight, so this override only makes the choice
    /// explicit.
    /// </summary>
    [JsonIgnore] public override CueingMode CueingMode => CueingMode.Flight;
}
