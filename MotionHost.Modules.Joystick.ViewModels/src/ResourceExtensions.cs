namespace MotionHost.Modules.Joystick.ViewModels;

internal static class ResourceExtensions
{
    /// <summary>The localised text of a resource key, from the platform's resource lookup.</summary>
    public static object? GetResource(this string key) => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key);
}
