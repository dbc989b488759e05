// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Prism.Navigation.Regions;

/// <summary>
/// A named place that holds views (any objects) and shows one of them at a time, its active view.
/// A UI layer shows <see cref="ActiveViews"/> in its host control.
/// </summary>
public class Region
{
    private readonly ObservableCollection<object> _views = new();
    private readonly ObservableCollection<object> _activeViews = new();
    private readonly Dictionary<object, string> _viewNames = new(ReferenceEqualityComparer.Instance);

    public Region(string name)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Views = new ViewsCollection(_views);
        ActiveViews = new ViewsCollection(_activeViews);
        NavigationService = new RegionNavigationService(this);
    }

    public string Name { get; }

    /// <summary>The region manager whose <see cref="RegionCollection"/> holds this region.</summary>
    public IRegionManager? RegionManager { get; internal set; }

    public ViewsCollection Views { get; }

    public ViewsCollection ActiveViews { get; }

    public RegionNavigationService NavigationService { get; }

    /// <summary>Adds a view; <paramref name="viewName"/> is the navigation name it answers to.</summary>
    public void Add(object view, string? viewName = null)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (!_views.Contains(view))
            _views.Add(view);
        if (viewName is not null)
            _viewNames[view] = viewName;
    }

    public void Remove(object view)
    {
        Deactivate(view);
        _views.Remove(view);
        _viewNames.Remove(view);
    }

    /// <summary>Makes the view, which must be in <see cref="Views"/>, the only active view.</summary>
    public void Activate(object view)
    {
        if (!_views.Contains(view))
            throw new ArgumentException("The view is not in the region.", nameof(view));
        foreach (var other in _activeViews.Where(v => !ReferenceEquals(v, view)).ToArray())
            _activeViews.Remove(other);
        if (!_activeViews.Contains(view))
            _activeViews.Add(view);
    }

    public void Deactivate(object view) => _activeViews.Remove(view);

    /// <summary>See <see cref="RegionNavigationService.RequestNavigate"/>.</summary>
    public void RequestNavigate(string target, Action<NavigationResult>? navigationCallback = null, NavigationParameters? navigationParameters = null)
        => NavigationService.RequestNavigate(target, navigationCallback, navigationParameters);

    // The view answers to its navigation name and to its type's name.
    internal bool AnswersTo(object view, string target)
        => (_viewNames.TryGetValue(view, out var name) && name == target)
           || view.GetType().Name == target
           || view.GetType().FullName == target;
}

/// <summary>A read-only, observable list of views.</summary>
public sealed class ViewsCollection : ReadOnlyObservableCollection<object>
{
    internal ViewsCollection(ObservableCollection<object> views) : base(views)
    {
    }

    public new event NotifyCollectionChangedEventHandler? CollectionChanged
    {
        add => base.CollectionChanged += value;
        remove => base.CollectionChanged -= value;
    }
}
