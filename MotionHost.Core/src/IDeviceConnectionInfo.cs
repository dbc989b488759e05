/*
 * Read-only description of a device: its host and device endpoints, TFTP port, controller and
 * device type, how it shows in the device list, and whether it can be removed.
 */
namespace MotionHost.Core;

/// <summary>
/// 连接一台设备所需的端点与类型, 以及它在设备列表里的显示.
/// </summary>
public interface IDeviceConnectionInfo
{
    string HostIP { get; }
    int HostPort { get; }
    string MotionBaseIP { get; }
    int MotionBasePort { get; }
    MotionControllerTypes MotionControllerType { get; }
    int TFTPPort { get; }
    /// <summary>动态会话: 本机监听所有地址, 接受任意来源.</summary>
    bool DynamicSession { get; }
    bool CanRemove { get; }
    string Title { get; }
    string ToolTip { get; }
    int Coordinate { get; }
    int DeviceType { get; }
}
