// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
namespace Prism.Ioc;

/// <summary>
/// Registers services. Each registration adds to those before it: a single resolve returns the
/// last one, IEnumerable&lt;T&gt; returns them all.
/// </summary>
public interface IContainerRegistry
{
    /// <summary>A new <paramref name="to"/> on every resolve of <paramref name="from"/>.</summary>
    IContainerRegistry Register(Type from, Type to);

    /// <summary>
    /// A new <paramref name="to"/> on every resolve of <paramref name="from"/> under
    /// <paramref name="name"/> (views are registered as object under their navigation name).
    /// </summary>
    IContainerRegistry Register(Type from, Type to, string name);

    /// <summary>One <paramref name="to"/>, built on first resolve, for every resolve of <paramref name="from"/>.</summary>
    IContainerRegistry RegisterSingleton(Type from, Type to);

    /// <summary>The object <paramref name="factoryMethod"/> returns on its first call, from then on.</summary>
    IContainerRegistry RegisterSingleton(Type type, Func<object> factoryMethod);

    /// <summary>The object <paramref name="factoryMethod"/> returns on its first call, from then on.</summary>
    IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

    IContainerRegistry RegisterInstance(Type type, object instance);
}

public static class IContainerRegistryExtensions
{
    public static IContainerRegistry Register<T>(this IContainerRegistry registry)
        => registry.Register(typeof(T), typeof(T));

    public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        => registry.Register(typeof(TFrom), typeof(TTo));

    public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry, string name) where TTo : TFrom
        => registry.Register(typeof(TFrom), typeof(TTo), name);

    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
        => registry.RegisterSingleton(typeof(T), typeof(T));

    public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<object> factoryMethod)
        => registry.RegisterSingleton(typeof(T), factoryMethod);

    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod)
        => registry.RegisterSingleton(typeof(T), factoryMethod);

    public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
        => registry.RegisterInstance(typeof(T), instance!);
}
