/*
 * Contract for a component that supplies device status snapshots and the TCP targets that link
 * diagnostics should probe.
 */
using MotionHost.Diagnostics;

namespace MotionHost.AppServices.Contributors;

public interface IDeviceStatusContributor
{
    /// <summary>设备状态快照。</summary>
    IEnumerable<DeviceStatus> GetDeviceStatuses();

    /// <summary>需要探测的 TCP 连接目标。</summary>
    IEnumerable<LinkDiagnosticEngine.TcpProbeTarget> GetTcpProbeTargets();
}
