// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
namespace Prism.Ioc;

/// <summary>Resolves services from the container.</summary>
public interface IContainerProvider
{
    /// <summary>
    /// The last registration of <paramref name="type"/>; for IEnumerable&lt;T&gt; every
    /// registration of T, in order; for a concrete class nobody registered, a new instance built
    /// with constructor injection.
    /// </summary>
    object Resolve(Type type);

    /// <summary>The registration of <paramref name="type"/> made under <paramref name="name"/>.</summary>
    object Resolve(Type type, string name);
}

public static class IContainerProviderExtensions
{
    public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

    public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);
}
