/*
 * Names the two physical link kinds a device can use: Ethernet or serial port.
 */
namespace MotionHost.Diagnostics;

/// <summary>设备的物理链路类型.</summary>
public enum DeviceLink
{
    Ethernet = 0,
    SerialPort = 1,
}
