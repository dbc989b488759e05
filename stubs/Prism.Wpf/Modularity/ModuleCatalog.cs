// Stands in for the Prism.Wpf package here; it is not Prism. Written from how MotionHost uses it.
namespace Prism.Modularity;

/// <summary>The modules the application loads, in the order they were added.</summary>
public interface IModuleCatalog
{
    IReadOnlyList<Type> ModuleTypes { get; }

    IModuleCatalog AddModule(Type moduleType);
}

public class ModuleCatalog : IModuleCatalog
{
    private readonly List<Type> _moduleTypes = new();

    public IReadOnlyList<Type> ModuleTypes => _moduleTypes;

    /// <summary>Adds a module class (an <see cref="IModule"/>); adding one twice keeps the first.</summary>
    public IModuleCatalog AddModule(Type moduleType)
    {
        ArgumentNullException.ThrowIfNull(moduleType);
        if (!typeof(IModule).IsAssignableFrom(moduleType))
            throw new ArgumentException($"{moduleType} is not an {nameof(IModule)}.", nameof(moduleType));
        if (!_moduleTypes.Contains(moduleType))
            _moduleTypes.Add(moduleType);
        return this;
    }
}

public static class ModuleCatalogExtensions
{
    public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog) where T : IModule
        => catalog.AddModule(typeof(T));
}
