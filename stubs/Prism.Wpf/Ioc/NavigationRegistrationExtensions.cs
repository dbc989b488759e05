// Stands in for the Prism.Wpf package here; it is not Prism. Written from how MotionHost uses it.
using Prism.Mvvm;

namespace Prism.Ioc;

/// <summary>Registers views as navigation targets: as object, under their navigation name.</summary>
public static class NavigationRegistrationExtensions
{
    /// <summary>A new <typeparamref name="TView"/> for each navigation to <paramref name="name"/> (default: the class name).</summary>
    public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string? name = null)
        => containerRegistry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);

    /// <summary>As <see cref="RegisterForNavigation{TView}"/>, with <typeparamref name="TViewModel"/> as the view's auto-wired view model.</summary>
    public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string? name = null)
    {
        ViewModelLocationProvider.Register<TView, TViewModel>();
        return containerRegistry.RegisterForNavigation<TView>(name);
    }
}
