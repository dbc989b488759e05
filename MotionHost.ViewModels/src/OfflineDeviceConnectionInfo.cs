/*
 * Wraps a saved history entry that has no live connection so it can sit in the same list as real
 * connections through IDeviceConnectionInfo. Instances come only from TryCreate, which rejects
 * entries without a motion-base address. The other properties are copied from the entry, fixed
 * constants, or display text built from them.
 */
using MotionHost.Core;
using MotionHost.Devices;

namespace MotionHost.ViewModels;

/// <summary>
/// 历史列表中"未实际建立连接"的项（PRD G2/G3）。
/// </summary>
public sealed class OfflineDeviceConnectionInfo : IDeviceConnectionInfo
{
    private OfflineDeviceConnectionInfo(
        string hostIP, int hostPort,
        string motionBaseIP, int motionBasePort,
        int deviceType)
    {
        HostIP = hostIP;
        HostPort = hostPort;
        MotionBaseIP = motionBaseIP;
        MotionBasePort = motionBasePort;
        DeviceType = deviceType;
    }

    /// <summary>
    /// 从历史 ComboBox 项构造离线项。缺 motionBase IP/Port 时返回 null（G3：忽略无 IP/端口的条目）。
    /// </summary>
    /// <returns>
    /// 合法则为新的离线项；无 IP/端口则为 null。
    /// </returns>
    public static OfflineDeviceConnectionInfo? TryCreate(
        string hostIP, int hostPort,
        string motionBaseIP, int motionBasePort,
        int deviceType)
    {
        // Only the motion-base IP and port are checked; host IP and host port pass through as
        // given, so an entry with an empty host still yields an item.
        if (string.IsNullOrWhiteSpace(motionBaseIP) || motionBasePort == 0)
        {
            return null;
        }
        return new OfflineDeviceConnectionInfo(hostIP, hostPort, motionBaseIP, motionBasePort, deviceType);
    }

    public string HostIP { get; set; }
    public int HostPort { get; set; }

    /// <summary>
    /// TFTP port displayed when connecting this history item (default 69 for legacy).
    /// </summary>
    public int TFTPPort { get; set; } = 69;
    public string MotionBaseIP { get; set; }
    public int MotionBasePort { get; set; }
    public int Coordinate { get; set; }
    public int DeviceType { get; set; }

    /// <summary>
    /// Fixed values: every offline item reports STM32 and a non-dynamic session and cannot be
    /// removed, whatever the history entry held.
    /// </summary>
    public MotionControllerTypes MotionControllerType => MotionControllerTypes.STM32;
    public bool DynamicSession => false;

    public bool CanRemove => false;

    private static string OfflineSuffix =>
        CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSavedButOffline") as string
        ?? "saved, not connected";   // ※ 离线项永久内置 fallback

    public string Title => $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}  ({OfflineSuffix})";
    public string ToolTip => $"TFTPPort:{TFTPPort}({OfflineSuffix})";

    public override string ToString() => Title;
}
