namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class PilotSettings : GameSettings
{
    private static PilotSettings? _default;

    /// <summary>
    /// No CueingMode override, so this game uses the base Flight mode.
    /// </summary>
    public static PilotSettings Default => _default ?? (_default = new PilotSettings());

    public PilotSettings() { StorageFileName = "PilotSettings.json"; }
}
