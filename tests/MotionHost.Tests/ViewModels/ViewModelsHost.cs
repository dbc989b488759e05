using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Script;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Platform;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The program's start as far as the view models need it: the platform slots filled (resources
/// read back as their keys, the UI thread run inline one action at a time, views are plain objects with a DataContext,
/// dialogs answer what the test queued) and the container joined as the shell joins it.
/// </summary>
internal static class ViewModelsHost
{
    public const string DeviceId = "TEST-DEVICE-0001";

    /// <summary>The file the next open-file dialog picks; null cancels it.</summary>
    public static string? NextOpenFile { get; set; }

    /// <summary>The file the next save-file dialog chooses; null cancels it.</summary>
    public static string? NextSaveFile { get; set; }

    /// <summary>The folder the next open-folder dialog picks; null cancels it.</summary>
    public static string? NextFolder { get; set; }

    /// <summary>Held while "the UI thread" runs: one UI action at a time, as on the real one.</summary>
    public static readonly object Ui = new();

    public static void FillPlatformSlots()
    {
        CurrentPlatform.GetResource = key => key;
        CurrentPlatform.UIDispatcherInvoke = action => { lock (Ui) action(); };
        CurrentPlatform.UIDispatcherInvokeAsync = action => { lock (Ui) action(); };
        CurrentPlatform.SetDataContext = (view, viewModel) => ((View)view).DataContext = viewModel;
        CurrentPlatform.CreateOpenFileDialog = () => new OpenFileDialog();
        CurrentPlatform.CreateSaveFileDialog = () => new SaveFileDialog();
        CurrentPlatform.CreateOpenFolderDialog = () => new OpenFolderDialog();
        CurrentPlatform.GetDeviceId = () => DeviceId;
        CurrentPlatform.IsShuttingDown = false;
        CloseAllMessageBoxes();
    }

    /// <summary>The container as the shell builds it around a connected (or not) MotionBase.</summary>
    public static ContainerExtension CreateContainer(MotionBase motionBase, PopupService? popups = null)
    {
        FillPlatformSlots();
        var container = new ContainerExtension();
        container.RegisterInstance(motionBase);
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterSingleton(typeof(IRegionManager), c => new RegionManagerBase(c));
        container.RegisterInstance<IPopupService>(popups ?? new PopupService());
        container.RegisterInstance(new Version(1, 2, 3, 9000));
        container.RegisterSingleton<ScriptPlayer>();
        container.RegisterSingleton<MovementCommandsViewModel>();
        container.RegisterSingleton<MaintenanceViewModel>();
        container.RegisterSingleton<FilePlayViewModel>();
        foreach (var name in new[] { "LicenseView", "AboutView", "IOSettingsView", "AddDeviceView", "WarningHisView", "ManualCommandView", "CueingView" })
            container.Register<object, View>(name);
        return container;
    }

    public static MessageBoxViewModel[] OpenMessageBoxes()
    {
        lock (MessageBoxManager.Default.SyncRoot) return MessageBoxManager.Default.MessageBoxes.ToArray();
    }

    public static void CloseAllMessageBoxes()
    {
        foreach (var box in OpenMessageBoxes())
            MessageBoxManager.Default.CloseMessageBox(box);
    }

    /// <summary>Clicks the box's button whose text (here its resource key) is <paramref name="key"/>.</summary>
    public static void Click(this MessageBoxViewModel box, string key)
        => box.ButtonBehaviors.Single(b => b.ButtonContent == key).Click();

    public sealed class View
    {
        public object? DataContext { get; set; }
    }

    public sealed class PopupService : IPopupService
    {
        public List<string> Opened { get; } = [];
        public void OpenRealtimePlotting() => Opened.Add(nameof(OpenRealtimePlotting));
        public void OpenSignal() => Opened.Add(nameof(OpenSignal));
        public void OpenLinkDiagnostics() => Opened.Add(nameof(OpenLinkDiagnostics));
        public void OpenActuatorLoadReports() => Opened.Add(nameof(OpenActuatorLoadReports));
        public void OpenMaintenance() => Opened.Add(nameof(OpenMaintenance));
    }

    private sealed class OpenFileDialog : IOpenFileDialog
    {
        public string? Title { get; set; }
        public string? InitialDirectory { get; set; }
        public string? Filter { get; set; }
        public bool Multiselect { get; set; }
        public string? FileName { get; set; }

        public bool ShowDialog()
        {
            FileName = NextOpenFile;
            return FileName is not null;
        }
    }

    private sealed class OpenFolderDialog : IOpenFolderDialog
    {
        public string? Title { get; set; }
        public string? InitialDirectory { get; set; }
        public bool Multiselect { get; set; }
        public string? FolderName { get; set; }

        public bool? ShowDialog()
        {
            if (NextFolder is null) return false;
            FolderName = NextFolder;
            return true;
        }
    }

    private sealed class SaveFileDialog : ISaveFileDialog
    {
        public string? Title { get; set; }
        public string? InitialDirectory { get; set; }
        public string? Filter { get; set; }
        public string? FileName { get; set; }

        public bool? ShowDialog()
        {
            if (NextSaveFile is null) return false;
            FileName = NextSaveFile;
            return true;
        }
    }
}
