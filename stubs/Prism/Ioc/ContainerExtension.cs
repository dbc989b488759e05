// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Prism.Ioc;

/// <summary>
/// The container, handing on to Microsoft.Extensions.DependencyInjection: registrations become
/// service descriptors (last one wins, IEnumerable&lt;T&gt; gets them all, names are service keys)
/// and instances are built by ActivatorUtilities with constructor injection. Registrations may
/// follow resolves (modules register after others resolved): the service provider is rebuilt
/// then, and singletons live in their registration, so they survive the rebuild. A concrete class
/// nobody registered is built on each resolve, its constructor served by the container; so is a
/// constructor parameter of such a type. The container registers itself as
/// IContainerProvider, IContainerRegistry and IContainerExtension.
/// </summary>
public sealed class ContainerExtension : IContainerExtension
{
    private readonly object _gate = new();
    private readonly List<ServiceDescriptor> _services = new();
    private readonly Injector _injector;
    private ServiceProvider? _provider;

    public ContainerExtension()
    {
        _injector = new Injector(this);
        RegisterInstance(typeof(IContainerProvider), this);
        RegisterInstance(typeof(IContainerRegistry), this);
        RegisterInstance(typeof(IContainerExtension), this);
    }

    public IContainerRegistry Register(Type from, Type to)
        => Add(ServiceDescriptor.Transient(from, _ => Build(to)));

    public IContainerRegistry Register(Type from, Type to, string name)
        => Add(ServiceDescriptor.KeyedTransient(from, name, (_, _) => Build(to)));

    public IContainerRegistry RegisterSingleton(Type from, Type to)
        => AddSingleton(from, () => Build(to));

    public IContainerRegistry RegisterSingleton(Type type, Func<object> factoryMethod)
        => AddSingleton(type, factoryMethod ?? throw new ArgumentNullException(nameof(factoryMethod)));

    public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
    {
        ArgumentNullException.ThrowIfNull(factoryMethod);
        return AddSingleton(type, () => factoryMethod(this));
    }

    public IContainerRegistry RegisterInstance(Type type, object instance)
        => Add(ServiceDescriptor.Singleton(type, instance ?? throw new ArgumentNullException(nameof(instance))));

    public object Resolve(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return _injector.GetService(type)
               ?? throw new InvalidOperationException($"{type} is not registered and cannot be built.");
    }

    public object Resolve(Type type, string name)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(name);
        return Provider.GetKeyedService(type, name)
               ?? throw new InvalidOperationException($"No {type} is registered under the name \"{name}\".");
    }

    private IContainerRegistry AddSingleton(Type type, Func<object> create)
    {
        // The registration owns the instance; each rebuilt provider asks it once.
        var instance = new Lazy<object>(create, LazyThreadSafetyMode.ExecutionAndPublication);
        return Add(ServiceDescriptor.Singleton(type, _ => instance.Value));
    }

    private IContainerRegistry Add(ServiceDescriptor descriptor)
    {
        lock (_gate)
        {
            _services.Add(descriptor);
            _provider = null;
        }
        return this;
    }

    private ServiceProvider Provider
    {
        get
        {
            lock (_gate)
            {
                if (_provider is null)
                {
                    var services = new ServiceCollection();
                    foreach (var descriptor in _services)
                        services.Add(descriptor);
                    _provider = services.BuildServiceProvider();
                }
                return _provider;
            }
        }
    }

    [ThreadStatic]
    private static int _buildDepth;

    private object Build(Type type)
    {
        // Constructors that need each other would otherwise recurse until the stack overflows.
        if (++_buildDepth > 64)
        {
            _buildDepth = 0;
            throw new InvalidOperationException($"Building {type} nests too deep; constructors probably depend on each other.");
        }
        try
        {
            return ActivatorUtilities.CreateInstance(_injector, type);
        }
        finally
        {
            if (_buildDepth > 0)
                _buildDepth--;
        }
    }

    // A concrete class outside the System namespaces, with a public constructor.
    private static bool CanBuild(Type type)
        => type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false, IsArray: false }
           && !typeof(Delegate).IsAssignableFrom(type)
           && !(type.Namespace is { } ns && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)))
           && type.GetConstructors().Length > 0;

    /// <summary>
    /// The service provider ActivatorUtilities builds from: the registrations first, then any
    /// concrete class built on the spot.
    /// </summary>
    private sealed class Injector(ContainerExtension container) : IServiceProvider, IServiceProviderIsService
    {
        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(IServiceProviderIsService))
                return this;
            return container.Provider.GetService(serviceType)
                   ?? (CanBuild(serviceType) ? container.Build(serviceType) : null);
        }

        public bool IsService(Type serviceType)
            => CanBuild(serviceType)
               || container.Provider.GetRequiredService<IServiceProviderIsService>().IsService(serviceType);
    }
}
