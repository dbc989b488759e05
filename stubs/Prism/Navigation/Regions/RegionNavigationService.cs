// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Diagnostics;
using System.Reflection;
using Prism.Ioc;

namespace Prism.Navigation.Regions;

/// <summary>Navigates one region and keeps its journal.</summary>
public class RegionNavigationService
{
    private readonly RegionNavigationJournal _journal;

    internal RegionNavigationService(Region region)
    {
        Region = region;
        _journal = new RegionNavigationJournal(this);
    }

    public Region Region { get; }

    public IRegionNavigationJournal Journal => _journal;

    /// <summary>
    /// Shows the view registered under <paramref name="target"/>: a view already in the region
    /// that answers to that name is reused unless it (or its view model) says no in
    /// IsNavigationTarget; otherwise one is resolved from the container. The active view gets
    /// OnNavigatedFrom (and leaves the region unless kept alive), the new one becomes active and
    /// gets OnNavigatedTo. The callback gets the outcome; a failure is also traced.
    /// </summary>
    public void RequestNavigate(string target, Action<NavigationResult>? navigationCallback = null, NavigationParameters? navigationParameters = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        Navigate(target, navigationParameters ?? new NavigationParameters(), navigationCallback, record: true);
    }

    internal void Navigate(string target, NavigationParameters parameters, Action<NavigationResult>? callback, bool record)
    {
        var context = new NavigationContext(this, target, parameters);
        NavigationResult result;
        try
        {
            object view = FindView(context) ?? CreateView(target);
            foreach (var active in Region.ActiveViews.ToArray())
            {
                if (ReferenceEquals(active, view))
                    continue;
                ForEachAware(active, aware => aware.OnNavigatedFrom(context));
                Region.Deactivate(active);
                if (!KeepAlive(active))
                    Region.Remove(active);
            }
            Region.Activate(view);
            if (record)
                _journal.Record(target, parameters);
            ForEachAware(view, aware => aware.OnNavigatedTo(context));
            result = new NavigationResult(context, true);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Navigation of region {0} to {1} failed: {2}", Region.Name, target, ex);
            result = new NavigationResult(context, false, ex);
        }
        callback?.Invoke(result);
    }

    private object? FindView(NavigationContext context)
    {
        foreach (var view in Region.Views.ToArray())
        {
            if (!Region.AnswersTo(view, context.Target))
                continue;
            bool isTarget = true;
            ForEachAware(view, aware => isTarget &= aware.IsNavigationTarget(context));
            if (isTarget)
                return view;
        }
        return null;
    }

    private object CreateView(string target)
    {
        var container = (Region.RegionManager as RegionManagerBase)?.Container
                        ?? throw new InvalidOperationException($"The region \"{Region.Name}\" is in no region manager, so it cannot resolve \"{target}\".");
        object view = container.Resolve(typeof(object), target);
        Region.Add(view, target);
        return view;
    }

    // The view, then its view model, when they take part in navigation.
    private static void ForEachAware(object view, Action<IRegionAware> action)
    {
        if (view is IRegionAware aware)
            action(aware);
        if (ViewDataContext.Get(view) is IRegionAware viewModel && !ReferenceEquals(viewModel, view))
            action(viewModel);
    }

    private static bool KeepAlive(object view)
        => IsKeptAlive(view) && (ViewDataContext.Get(view) is not { } viewModel || IsKeptAlive(viewModel));

    private static bool IsKeptAlive(object item)
        => item.GetType().GetCustomAttribute<RegionMemberLifetimeAttribute>(inherit: true)?.KeepAlive ?? true;
}

/// <summary>The back history of a region's navigation.</summary>
public interface IRegionNavigationJournal
{
    bool CanGoBack { get; }

    /// <summary>Navigates the region back to the entry before the current one; does nothing without one.</summary>
    void GoBack();
}

internal sealed class RegionNavigationJournal(RegionNavigationService service) : IRegionNavigationJournal
{
    private readonly Stack<(string Target, NavigationParameters Parameters)> _back = new();
    private (string Target, NavigationParameters Parameters)? _current;

    public bool CanGoBack => _back.Count > 0;

    public void GoBack()
    {
        if (!CanGoBack)
            return;
        var entry = _back.Pop();
        _current = entry;
        service.Navigate(entry.Target, entry.Parameters, null, record: false);
    }

    internal void Record(string target, NavigationParameters parameters)
    {
        if (_current is { } current)
            _back.Push(current);
        _current = (target, parameters);
    }
}
