// Stands in for the Dirkster.AvalonDock package here; it is not that package. Written from how MotionHost uses it.
namespace AvalonDock.Themes;

/// <summary>A look for the docking manager: the resource dictionary it is made of.</summary>
public abstract class Theme
{
    public abstract Uri GetResourceUri();
}
