// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using Prism.Navigation.Regions;

namespace Prism.Navigation;

/// <summary>How a navigation request ended, handed to its callback.</summary>
public class NavigationResult
{
    public NavigationResult(NavigationContext? context, bool success, Exception? exception = null)
    {
        Context = context;
        Success = success;
        Exception = exception;
    }

    public NavigationContext? Context { get; }

    public bool Success { get; }

    /// <summary>Why the navigation failed; null when it succeeded.</summary>
    public Exception? Exception { get; }
}
