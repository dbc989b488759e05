namespace MotionHost.ViewModels.Platform;

/// <summary>
/// Opens the monitoring and maintenance windows.
/// </summary>
public interface IPopupService
{
    // channel 信号图
    void OpenRealtimePlotting();

    // signal 实时信号
    void OpenSignal();

    // link diagnostics
    void OpenLinkDiagnostics();

    void OpenActuatorLoadReports();

    void OpenMaintenance();
}
