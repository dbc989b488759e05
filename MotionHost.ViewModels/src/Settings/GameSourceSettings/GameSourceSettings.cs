/*
 * Lazily created shared settings, stored as GameSourceSettings.json, holding one AutoStart flag
 * that defaults to false.
 */
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class GameSourceSettings : JsonStorage
{
    private static GameSourceSettings? _default;

    public static GameSourceSettings Default => _default ?? (_default = new GameSourceSettings());

    public GameSourceSettings() => StorageFileName = "GameSourceSettings.json";

    public bool AutoStart { get; set; } = false;
}
