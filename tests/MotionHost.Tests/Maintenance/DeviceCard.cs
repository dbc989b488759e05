using System.Net;
using Emulator.Parameters;

namespace MotionHost.Tests.Maintenance;

/// <summary>
/// The emulator's parameter TFTP server over a card of its own (an empty folder), on 127.0.0.1
/// and a free port, answering the host at 127.0.0.1 unless told otherwise.
/// </summary>
internal sealed class DeviceCard : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "MotionHostCard_" + Guid.NewGuid().ToString("N"));
    public int Port { get; } = TestEnvironment.FreeUdpPort();
    public ParametersTftpServer Server { get; }

    public DeviceCard(string authorizedHostIp = "127.0.0.1")
    {
        System.IO.Directory.CreateDirectory(Directory);
        Server = new ParametersTftpServer(IPAddress.Loopback, Port, Directory, authorizedHostIp);
    }

    public string PathOf(string file) => Path.Combine(Directory, file);

    public void Dispose()
    {
        Server.Dispose();
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}
