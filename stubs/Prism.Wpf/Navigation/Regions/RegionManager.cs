// Stands in for the Prism.Wpf package here; it is not Prism. Written from how MotionHost uses it.
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Prism.Ioc;

namespace Prism.Navigation.Regions;

/// <summary>
/// The WPF region manager. A ContentControl with the attached RegionName becomes the host of a
/// region of that name in the region manager found on it or above it (the attached
/// RegionManager; the shell carries the application's), else, once the host is loaded, in the
/// application's. The region is made as soon as that manager can be found: a view added to a
/// region carries the region's manager, so regions inside it exist before it is navigated to. The
/// host shows the region's active view. A region name taken by another host moves to the new
/// host (a view built anew brings a new host).
/// </summary>
public class RegionManager : RegionManagerBase
{
    public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
        "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

    public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
        "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null, OnRegionManagerChanged));

    // Hosts whose region is not made yet, because no region manager could be found for them.
    private static readonly List<WeakReference<ContentControl>> PendingHosts = new();
    private static readonly ConditionalWeakTable<Region, ContentControl> HostOfRegion = new();

    private readonly Dictionary<string, List<Type>> _registeredViews = new();

    public RegionManager(IContainerProvider container) : base(container)
    {
    }

    public static string? GetRegionName(DependencyObject regionTarget) => (string?)regionTarget.GetValue(RegionNameProperty);

    public static void SetRegionName(DependencyObject regionTarget, string? regionName) => regionTarget.SetValue(RegionNameProperty, regionName);

    public static IRegionManager? GetRegionManager(DependencyObject target) => (IRegionManager?)target.GetValue(RegionManagerProperty);

    public static void SetRegionManager(DependencyObject target, IRegionManager? value) => target.SetValue(RegionManagerProperty, value);

    /// <summary>
    /// Puts a <paramref name="viewType"/> (built by the container) into the region of that name:
    /// now if it exists, else when it is made, and again whenever it is made anew. The first view
    /// in a region without an active view becomes active. Registering a type twice for a region
    /// adds it once.
    /// </summary>
    public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
    {
        ArgumentNullException.ThrowIfNull(regionName);
        ArgumentNullException.ThrowIfNull(viewType);
        if (!_registeredViews.TryGetValue(regionName, out var viewTypes))
            _registeredViews[regionName] = viewTypes = new List<Type>();
        if (viewTypes.Contains(viewType))
            return this;
        viewTypes.Add(viewType);
        if (Regions.ContainsRegionWithName(regionName))
            AddRegisteredView(Regions[regionName], viewType);
        return this;
    }

    private void AddRegisteredView(Region region, Type viewType)
    {
        object view = Container.Resolve(viewType);
        region.Add(view);
        if (region.ActiveViews.Count == 0)
            region.Activate(view);
    }

    private void CreateRegion(ContentControl host, string regionName)
    {
        if (Regions.ContainsRegionWithName(regionName))
        {
            Region existing = Regions[regionName];
            if (HostOfRegion.TryGetValue(existing, out var existingHost) && ReferenceEquals(existingHost, host))
                return;
            Regions.Remove(regionName);
        }

        var region = new Region(regionName);
        HostOfRegion.AddOrUpdate(region, host);
        region.Views.CollectionChanged += OnRegionViewsChanged;
        region.ActiveViews.CollectionChanged += (_, _) => ShowActiveView(region, host);
        if (_registeredViews.TryGetValue(regionName, out var viewTypes))
        {
            foreach (Type viewType in viewTypes.ToList())
                AddRegisteredView(region, viewType);
        }
        if (region.ActiveViews.Count > 0)
            ShowActiveView(region, host);
        Regions.Add(region);
    }

    // The ContentControl adapter: the host shows the active view (none: nothing).
    private static void ShowActiveView(Region region, ContentControl host)
    {
        if (!host.Dispatcher.CheckAccess())
        {
            host.Dispatcher.Invoke(() => ShowActiveView(region, host));
            return;
        }
        host.Content = region.ActiveViews.FirstOrDefault();
    }

    // A view joining a region carries the region's manager, so the regions declared inside it
    // are made now.
    private void OnRegionViewsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is null)
            return;
        foreach (object view in e.NewItems)
        {
            if (view is DependencyObject element && GetRegionManager(element) is null)
                SetRegionManager(element, this);
        }
        CreatePendingRegions();
    }

    private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ContentControl host)
            throw new NotSupportedException($"A region host must be a ContentControl, not {d.GetType()} (region \"{e.NewValue}\").");
        if (e.NewValue is null)
            return;
        lock (PendingHosts)
        {
            if (!PendingHosts.Any(r => r.TryGetTarget(out var h) && ReferenceEquals(h, host)))
                PendingHosts.Add(new WeakReference<ContentControl>(host));
        }
        host.Loaded -= OnHostLoaded;
        host.Loaded += OnHostLoaded;
        TryCreateRegion(host, useApplicationManager: host.IsLoaded);
    }

    private static void OnRegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not null)
            CreatePendingRegions();
    }

    private static void OnHostLoaded(object sender, RoutedEventArgs e) => TryCreateRegion((ContentControl)sender, useApplicationManager: true);

    private static void CreatePendingRegions()
    {
        List<ContentControl> hosts = new();
        lock (PendingHosts)
        {
            PendingHosts.RemoveAll(r => !r.TryGetTarget(out _));
            foreach (var reference in PendingHosts)
            {
                if (reference.TryGetTarget(out var host))
                    hosts.Add(host);
            }
        }
        foreach (ContentControl host in hosts)
            TryCreateRegion(host, useApplicationManager: false);
    }

    // The host's region goes into the manager found on the host or above it; failing that, once
    // the host is loaded, into the application's.
    private static void TryCreateRegion(ContentControl host, bool useApplicationManager)
    {
        if (GetRegionName(host) is not { } regionName)
            return;
        IRegionManager? manager = FindRegionManager(host);
        if (manager is null && useApplicationManager)
            manager = ApplicationRegionManager();
        if (manager is not RegionManager regionManager)
            return;
        lock (PendingHosts)
            PendingHosts.RemoveAll(r => !r.TryGetTarget(out var h) || ReferenceEquals(h, host));
        regionManager.CreateRegion(host, regionName);
    }

    private static IRegionManager? FindRegionManager(DependencyObject element)
    {
        for (DependencyObject? current = element; current is not null; current = Parent(current))
        {
            if (GetRegionManager(current) is { } manager)
                return manager;
        }
        return null;
    }

    private static DependencyObject? Parent(DependencyObject element)
        => LogicalTreeHelper.GetParent(element)
           ?? (element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : null);

    private static IRegionManager? ApplicationRegionManager()
    {
        try
        {
            return ContainerLocator.Container.Resolve<IRegionManager>();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}

public static class RegionManagerExtensions
{
    /// <summary>See <see cref="RegionManager.RegisterViewWithRegion"/>; the manager must be the WPF one.</summary>
    public static IRegionManager RegisterViewWithRegion(this IRegionManager regionManager, string regionName, Type viewType)
        => (regionManager as RegionManager
            ?? throw new InvalidOperationException($"Views are registered with regions of the WPF {nameof(RegionManager)} only."))
            .RegisterViewWithRegion(regionName, viewType);
}
