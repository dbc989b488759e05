using MotionHost.Core;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.ViewModels.Settings;
using Prism.Ioc;

namespace MotionHost;

/// <summary>
/// The device links the App starts before its shell can connect them: the controller's UDP links
/// (MotionBase.Start hooks their handlers), then the turntable and the external IO box as they were
/// saved, handed to their clients the way the settings pages' Apply hands them (only where enabled).
/// </summary>
public static class DeviceLinks
{
    public static void Start(IContainerProvider container)
    {
        container.Resolve<MotionBase>().Start();

        var turntable = TurntableSettings.Default;
        if (turntable.IsEnabled)
        {
            var client = TurntableClient.Default;
            client.LocalIP = turntable.HostIP;
            client.LocalPort = turntable.HostPort;
            client.RemoteIP = turntable.MotionBaseIP;
            client.RemotePort = turntable.MotionBasePort;
            client.TftpPort = turntable.TftpPort;
            client.IsEnable = true;
        }

        var externalIO = ExternalIOSettings.Default;
        if (externalIO.IsEnabled)
        {
            ExternalIOClient.Default.ServerHost = externalIO.ServerHost;
            ExternalIOClient.Default.ServerPort = externalIO.ServerPort;
            ExternalIOClient.Default.IsEnable = true;
        }
    }
}
