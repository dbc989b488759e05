// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
namespace Prism.Navigation.Regions;

/// <summary>What a navigation request is about: the region's navigation service and the parameters.</summary>
public class NavigationContext
{
    public NavigationContext(RegionNavigationService navigationService, string target, NavigationParameters? parameters = null)
    {
        NavigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Parameters = parameters ?? new NavigationParameters();
    }

    public RegionNavigationService NavigationService { get; }

    /// <summary>The navigation name of the requested view.</summary>
    public string Target { get; }

    public NavigationParameters Parameters { get; }
}
