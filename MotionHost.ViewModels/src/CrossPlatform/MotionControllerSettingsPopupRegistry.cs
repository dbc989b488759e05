using MotionHost.Core;

namespace MotionHost.ViewModels.CrossPlatform;

/// <summary>
/// Cross-platform bridge for "open the settings popup of the current motion controller".
/// The popup is registered per controller type through <see cref="Register"/>;
/// ViewModels call <see cref="Open"/> and stay UI-agnostic.
/// </summary>
public static class MotionControllerSettingsPopupRegistry
{
    /// <summary>
    /// Not synchronized; registration is expected to finish before Open is called concurrently.
    /// </summary>
    private static readonly Dictionary<MotionControllerTypes, Func<Task>> _handlers = [];

    public static void Register(MotionControllerTypes type, Func<Task> openPopupAsync)
    {
        // Registering the same type again replaces the earlier handler.
        _handlers[type] = openPopupAsync;
    }

    public static Task? Open(MotionControllerTypes type)
    {
        // Returns null, rather than a completed task, when no popup is registered for the type, so
        // callers must check.
        return _handlers.TryGetValue(type, out var handler) ? handler() : null;
    }
}
