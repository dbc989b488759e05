/*
 * Wraps one shared AutoUdpClient that sends monitor data over UDP. Init sets the destination and
 * starts connecting, and every Send overload forwards to that same client. The MonitorData
 * overload serializes the struct to bytes before sending.
 */
using ValteNo.CommonModule;

namespace MotionHost.ViewModels;

public static class UdpMonitor
{
    private static readonly AutoUdpClient AutoUdpClient = new()
    {
        Name = nameof(UdpMonitor) + "_" + nameof(AutoUdpClient)
    };

    public static void Init(int remotePort, string remoteIP)
    {
        AutoUdpClient.DisconnectWhenTimeout = false; // 不因超时而主动断连
        AutoUdpClient.RemotePort = remotePort;
        // IPAddress.Parse throws on a malformed or null string, so an invalid remoteIP stops Init
        // before StartTryingConnect runs.
        AutoUdpClient.RemoteIp = System.Net.IPAddress.Parse(remoteIP); // 直接设置目的地址
        AutoUdpClient.StartTryingConnect();
    }

    public static void Send(byte[] data) => AutoUdpClient.SendData(data);

    public static void Send(ReadOnlySpan<byte> data) => AutoUdpClient.SendData(data);

    public static void Send(Core.DataStruct.MonitorData monitorData)
    {
        var data = monitorData.StructToBytesSpan();
        AutoUdpClient.SendData(data);
    }
}
