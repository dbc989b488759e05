namespace MotionHost;

/// <summary>
/// Built-in defaults of the view settings.
/// </summary>
public static class AppSettings
{
    public static class Defaults
    {
        /// <summary>
        /// Upper limit (Hz) of the 3D view's pose refresh: above the 50 Hz status stream, well
        /// below the 144–240 Hz frame rate of high-refresh displays. 0 would refresh every frame.
        /// </summary>
        public const int PoseRefreshRate = 60;
    }
}
