namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class GTAVSettings : GameSettings
{
    private static GTAVSettings? _default;

    /// <summary>
    /// No CueingMode override, so this game uses the base Flight mode.
    /// </summary>
    public static GTAVSettings Default => _default ?? (_default = new GTAVSettings());

    public GTAVSettings() { StorageFileName = "GTAVSettings.json"; }
}
