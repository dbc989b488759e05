// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
namespace Prism.Ioc;

/// <summary>The container seen both ways: registering and resolving.</summary>
public interface IContainerExtension : IContainerProvider, IContainerRegistry
{
}

/// <summary>Where code that cannot take the container by injection finds it.</summary>
public static class ContainerLocator
{
    private static IContainerExtension? _current;

    public static IContainerProvider Container
        => Volatile.Read(ref _current) ?? throw new InvalidOperationException("No container was set; call ContainerLocator.SetContainerExtension first.");

    public static void SetContainerExtension(IContainerExtension container)
        => Volatile.Write(ref _current, container ?? throw new ArgumentNullException(nameof(container)));
}
