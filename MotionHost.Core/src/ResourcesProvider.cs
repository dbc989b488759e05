/*
 * Holds a settable resource lookup and an event announcing a language change.
 */
namespace MotionHost.Core;

public static class ResourcesProvider
{
    public static event Action? LanguageChanged;
    public static void RaiseLanguageChanged() => LanguageChanged?.Invoke();

    public static Func<string, object?>? GetResource { get; set; }
}
