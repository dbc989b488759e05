// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
namespace Prism.Navigation.Regions;

/// <summary>
/// Implemented by a view, or by the view model in its DataContext, that takes part in region
/// navigation.
/// </summary>
public interface IRegionAware
{
    /// <summary>Whether this existing instance should be shown for the request (false: make a new one).</summary>
    bool IsNavigationTarget(NavigationContext navigationContext);

    /// <summary>Called after the view became the region's active view.</summary>
    void OnNavigatedTo(NavigationContext navigationContext);

    /// <summary>Called on the active view before another one replaces it.</summary>
    void OnNavigatedFrom(NavigationContext navigationContext);
}

/// <summary>
/// On a view or view model class: whether the region keeps the view once navigation leaves it
/// (KeepAlive, the default) or removes it, so the next navigation builds a new one.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegionMemberLifetimeAttribute : Attribute
{
    public bool KeepAlive { get; set; } = true;
}
