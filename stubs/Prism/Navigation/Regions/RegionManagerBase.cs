// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using Prism.Ioc;

namespace Prism.Navigation.Regions;

/// <summary>Holds the regions and navigates them.</summary>
public interface IRegionManager
{
    RegionCollection Regions { get; }

    /// <summary>
    /// Navigates the region to the view registered under <paramref name="target"/>; see
    /// <see cref="RegionNavigationService.RequestNavigate"/>. A missing region fails the request
    /// through the callback.
    /// </summary>
    void RequestNavigate(string regionName, string target, Action<NavigationResult>? navigationCallback = null, NavigationParameters? navigationParameters = null);
}

/// <summary>
/// The region manager, without any UI: a UI layer adds its regions to <see cref="Regions"/> and
/// shows their active views (the WPF one derives from it). Views are resolved from the container
/// under their navigation name, as object.
/// </summary>
public class RegionManagerBase : IRegionManager
{
    public RegionManagerBase(IContainerProvider container)
    {
        Container = container ?? throw new ArgumentNullException(nameof(container));
        Regions = new RegionCollection(this);
    }

    public IContainerProvider Container { get; }

    public RegionCollection Regions { get; }

    public void RequestNavigate(string regionName, string target, Action<NavigationResult>? navigationCallback = null, NavigationParameters? navigationParameters = null)
    {
        if (!Regions.ContainsRegionWithName(regionName))
        {
            var error = new ArgumentException($"The region \"{regionName}\" does not exist.", nameof(regionName));
            Trace.TraceWarning("Navigation to {0} failed: {1}", target, error.Message);
            navigationCallback?.Invoke(new NavigationResult(null, false, error));
            return;
        }
        Regions[regionName].RequestNavigate(target, navigationCallback, navigationParameters);
    }
}

/// <summary>The regions of a region manager, by name.</summary>
public class RegionCollection : IEnumerable<Region>, INotifyCollectionChanged
{
    private readonly IRegionManager _owner;
    private readonly List<Region> _regions = new();

    internal RegionCollection(IRegionManager owner) => _owner = owner;

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public Region this[string regionName]
        => Find(regionName) ?? throw new KeyNotFoundException($"The region \"{regionName}\" does not exist.");

    public bool ContainsRegionWithName(string regionName) => Find(regionName) is not null;

    public void Add(Region region)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (ContainsRegionWithName(region.Name))
            throw new ArgumentException($"A region named \"{region.Name}\" already exists.", nameof(region));
        region.RegionManager = _owner;
        _regions.Add(region);
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, region));
    }

    public bool Remove(string regionName)
    {
        var region = Find(regionName);
        if (region is null)
            return false;
        int index = _regions.IndexOf(region);
        _regions.RemoveAt(index);
        region.RegionManager = null;
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, region, index));
        return true;
    }

    public IEnumerator<Region> GetEnumerator() => _regions.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private Region? Find(string regionName) => _regions.Find(r => r.Name == regionName);
}
