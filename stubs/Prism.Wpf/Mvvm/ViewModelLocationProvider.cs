// Stands in for the Prism.Wpf package here; it is not Prism. Written from how MotionHost uses it.
using System.Reflection;

namespace Prism.Mvvm;

/// <summary>
/// Finds the view model for a view: a factory or view model type registered for the view's type
/// first, else the type the default resolver names (by default, in the view's assembly,
/// ".Views." becomes ".ViewModels." and "View" gets "Model" appended, any other name
/// "ViewModel"). The view model is built by the default factory (set by PrismApplication to
/// the container).
/// </summary>
public static class ViewModelLocationProvider
{
    private static readonly Dictionary<string, Func<object>> Factories = new();
    private static readonly Dictionary<string, Type> ViewModelTypes = new();
    private static Func<Type, Type?> _viewTypeToViewModelType = DefaultViewTypeToViewModelType;
    private static Func<object, Type, object> _viewModelFactory = (_, type) => Activator.CreateInstance(type)!;

    public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type?> viewTypeToViewModelTypeResolver)
        => _viewTypeToViewModelType = viewTypeToViewModelTypeResolver ?? throw new ArgumentNullException(nameof(viewTypeToViewModelTypeResolver));

    public static void SetDefaultViewModelFactory(Func<Type, object> viewModelFactory)
    {
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        _viewModelFactory = (_, type) => viewModelFactory(type);
    }

    /// <summary>A factory that gets the view as well as the view model type.</summary>
    public static void SetDefaultViewModelFactory(Func<object, Type, object> viewModelFactory)
        => _viewModelFactory = viewModelFactory ?? throw new ArgumentNullException(nameof(viewModelFactory));

    public static void Register<TView>(Func<object> factory) => Register(typeof(TView).ToString(), factory);

    public static void Register(string viewTypeName, Func<object> factory)
    {
        lock (Factories) Factories[viewTypeName] = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public static void Register<TView, TViewModel>() => Register(typeof(TView).ToString(), typeof(TViewModel));

    public static void Register(string viewTypeName, Type viewModelType)
    {
        lock (ViewModelTypes) ViewModelTypes[viewTypeName] = viewModelType ?? throw new ArgumentNullException(nameof(viewModelType));
    }

    /// <summary>Finds and builds the view's view model and hands both to <paramref name="setDataContextCallback"/>; no view model found, no call.</summary>
    public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContextCallback)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(setDataContextCallback);
        string key = view.GetType().ToString();
        Func<object>? factory;
        lock (Factories) Factories.TryGetValue(key, out factory);
        object? viewModel = factory?.Invoke();
        if (viewModel is null)
        {
            Type? viewModelType;
            lock (ViewModelTypes) ViewModelTypes.TryGetValue(key, out viewModelType);
            viewModelType ??= _viewTypeToViewModelType(view.GetType());
            if (viewModelType is not null)
                viewModel = _viewModelFactory(view, viewModelType);
        }
        if (viewModel is not null)
            setDataContextCallback(view, viewModel);
    }

    private static Type? DefaultViewTypeToViewModelType(Type viewType)
    {
        string viewName = viewType.FullName!.Replace(".Views.", ".ViewModels.", StringComparison.Ordinal);
        string viewModelName = viewName.EndsWith("View", StringComparison.Ordinal) ? viewName + "Model" : viewName + "ViewModel";
        Assembly assembly = viewType.Assembly;
        return assembly.GetType(viewModelName);
    }
}
