using System.Windows;
using MotionHost.Tools;
using MotionHost.Tools.ActuatorLoadReports;
using MotionHost.Tools.LinkDiagnostics;
using MotionHost.Tools.Maintenance;
using MotionHost.Tools.Signal;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Platform;
using MotionHost.ViewModels.Tools;
using MotionHost.ViewModels.Tools.Signal;
using Prism.Ioc;

namespace MotionHost;

/// <summary>
/// Opens the monitoring and maintenance tool windows for the view models (IPopupService), one
/// window of each kind, owned by the main window; asking again brings the open one forward.
/// </summary>
public sealed class PopupService(IContainerProvider container) : IPopupService
{
    private readonly SingletonWindowHost<SignalWindow, SignalViewModel> _signal = new();
    private readonly SingletonWindowHost<LinkDiagnosticsWindow, LinkDiagnosticsViewModel> _linkDiagnostics = new();
    private readonly SingletonWindowHost<ActuatorLoadReportsWindow, ActuatorLoadReportsViewModel> _actuatorLoadReports = new();
    private readonly SingletonWindowHost<MaintenanceWindow, MaintenanceViewModel> _maintenance = new();

    public void OpenRealtimePlotting()
    {
        // The window is a container singleton that hides on close, so it is shown again as it was.
        var window = container.Resolve<RealtimePlottingWindow>();
        ShowOwned(window);
        window.Activate();
    }

    public void OpenSignal() => _signal.Show(container, ShowOwned);

    public void OpenLinkDiagnostics() => _linkDiagnostics.Show(container, ShowOwned);

    public void OpenActuatorLoadReports() => _actuatorLoadReports.Show(container, ShowOwned);

    public void OpenMaintenance() => _maintenance.Show(container, ShowOwned);

    private static void ShowOwned(Window window)
    {
        if (!ReferenceEquals(window, Application.Current.MainWindow))
            window.Owner ??= Application.Current.MainWindow;
        window.Show();
    }
}
