// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using Prism.Ioc;

namespace Prism.Modularity;

/// <summary>A module: first registers its types, then sets itself up from the container.</summary>
public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
