/*
 * Lazily created shared settings; it sets no file name and keeps Flight mode.
 */
namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class AutoSettings : GameSettings
{
    private static AutoSettings? _default;
    public static AutoSettings Default => _default ?? (_default = new AutoSettings());
}
