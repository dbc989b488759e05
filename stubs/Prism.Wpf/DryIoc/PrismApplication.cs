// Stands in for the Prism.DryIoc package here; it is not Prism. Written from how MotionHost uses it.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Navigation.Regions;

namespace Prism.DryIoc;

/// <summary>
/// The application base. On startup it makes the container (the Prism stand-in's, over
/// Microsoft.Extensions.DependencyInjection; no DryIoc here) and makes it
/// <see cref="ContainerLocator.Container"/>, registers the event aggregator, the region manager
/// and the module catalog, then calls <see cref="RegisterTypes"/> and
/// <see cref="ConfigureModuleCatalog"/>; it builds each module through the container, calls
/// RegisterTypes on them all and then OnInitialized (before the shell, whose view models may
/// need the modules' registrations); then <see cref="CreateShell"/>, gives the shell the region
/// manager, <see cref="InitializeShell"/> and <see cref="OnInitialized"/>. View models
/// auto-wired by ViewModelLocator are built by the container.
/// </summary>
public abstract class PrismApplication : Application
{
    private IContainerExtension? _container;

    public IContainerProvider Container
        => _container ?? throw new InvalidOperationException("The container is made on startup.");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Initialize();
    }

    protected virtual IContainerExtension CreateContainerExtension() => new ContainerExtension();

    protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

    protected virtual IModuleCatalog CreateModuleCatalog() => new ModuleCatalog();

    protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
    {
    }

    protected abstract Window CreateShell();

    /// <summary>Makes the shell the application's main window.</summary>
    protected virtual void InitializeShell(Window shell) => MainWindow = shell;

    /// <summary>Shows the main window.</summary>
    protected virtual void OnInitialized() => MainWindow?.Show();

    private void Initialize()
    {
        IContainerExtension container = CreateContainerExtension();
        _container = container;
        ContainerLocator.SetContainerExtension(container);
        ViewModelLocationProvider.SetDefaultViewModelFactory((_, type) => container.Resolve(type));

        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterSingleton<IRegionManager, RegionManager>();
        IModuleCatalog moduleCatalog = CreateModuleCatalog();
        container.RegisterInstance(moduleCatalog);

        RegisterTypes(container);
        ConfigureModuleCatalog(moduleCatalog);

        List<IModule> modules = moduleCatalog.ModuleTypes.Select(type => (IModule)container.Resolve(type)).ToList();
        foreach (IModule module in modules)
            module.RegisterTypes(container);
        foreach (IModule module in modules)
            module.OnInitialized(container);

        Window shell = CreateShell();
        if (shell is not null)
        {
            RegionManager.SetRegionManager(shell, container.Resolve<IRegionManager>());
            InitializeShell(shell);
        }
        OnInitialized();
    }
}
