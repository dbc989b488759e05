using MotionHost.Diagnostics;

namespace MotionHost.ViewModels.Contributors;

/// <summary>
/// Contributes device status items and TCP probe targets.
/// </summary>
public interface IDeviceStatusContributor
{
    /// <summary>
    /// Supplies status items and TCP endpoints that link diagnostics should probe.
    /// </summary>
    IEnumerable<Diagnostics.DeviceStatus> GetDeviceStatuses();

    IEnumerable<LinkDiagnosticEngine.TcpProbeTarget> GetTcpProbeTargets();
}
