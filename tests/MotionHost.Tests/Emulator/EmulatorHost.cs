using System.Net;
using Emulator;
using Emulator.Parameters;
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Core.kinematic;
using MotionHost.Tests.Core;

namespace MotionHost.Tests.Emulator;

[CollectionDefinition(nameof(EmulatorCollection))]
public class EmulatorCollection : ICollectionFixture<EmulatorHost>;

/// <summary>
/// The emulated controller of every device test: the emulator's device-side classes created as its
/// App and MainWindow create them, with its own settings pointed at 127.0.0.1 and free ports. One
/// per test run, because the emulator keeps its sockets (the setting port 10520 among them) for
/// the life of the process.
/// </summary>
public sealed class EmulatorHost : IDisposable
{
    public EmulatorBase Platform { get; }
    public TurntableEmulator Turntable { get; }
    internal ParametersTftpServer Parameters { get; }
    public DeviceSearchResponder SearchResponder { get; }
    /// <summary>The port the Emulator's parameter server serves on (fixed in its App).</summary>
    public int TftpPort { get; } = 10069;

    public EmulatorHost()
    {
        var ip = IPAddressSettings.Default;
        ip.Load();
        ip.BaseIp = ip.HostIp = "127.0.0.1";
        ip.BasePort = TestEnvironment.FreeUdpPort();
        ip.HostPort = TestEnvironment.FreeUdpPort();
        ip.Save();
        var turntableIp = TurntableIPAddressSettings.Default;
        turntableIp.Load();
        turntableIp.BaseIp = "127.0.0.2";
        turntableIp.HostIp = "127.0.0.1";
        turntableIp.BasePort = TestEnvironment.FreeUdpPort();
        turntableIp.HostPort = TestEnvironment.FreeUdpPort();
        turntableIp.TftpPort = TestEnvironment.FreeUdpPort();
        turntableIp.Save();
        foreach (var settings in new JsonStorage[]
                 {
                     HardwareSettings.Default, GeneralParasSettings.Default, HomePulseSettings.Default, InfoSettings.Default,
                     LicenseSettings.Default, TurntableGeneralParasSettings.Default, TurntableHardwareSettings.Default,
                     TurntableInfoSettings.Default,
                 })
        {
            settings.Load();
        }

        // As the App creates it: on the platform's address and the controller's TFTP port, with the
        // shipped Washout.json put in its folder.
        Parameters = new ParametersTftpServer();

        var hw = HardwareSettings.Default;
        var structure = new StructureData();
        structure.Init(hw.BaseLongSide, hw.BaseShortSide, hw.MotionLongSide, hw.MotionShortSide,
            hw.ZeroLength + hw.stroke, hw.ZeroLength + hw.stroke + hw.stroke, Core.Platform.Hinges);
        Platform = new EmulatorBase(structure)
        {
            SN = uint.TryParse(GeneralParasSettings.Default.SN, out var sn) ? sn : 0,
        };
        Parameters.PlatformState = () => Platform.StatusWord;

        Turntable = new TurntableEmulator();
        Turntable.Start();
        SearchResponder = new DeviceSearchResponder(Replies);
    }

    /// <summary>The platform, then the turntable while it runs, as the emulator window answers a search.</summary>
    private IEnumerable<ControllerInfo> Replies()
    {
        var ip = IPAddressSettings.Default;
        yield return new ControllerInfo
        {
            BaseIP = ip.BaseIp, BasePort = ip.BasePort, HostIP = ip.HostIp, HostPort = ip.HostPort,
            TFTPPort = TftpPort, ControllerType = "Emulator", DeviceType = 0,
        };
        if (!Turntable.IsRunning) yield break;
        var tt = TurntableIPAddressSettings.Default;
        yield return new ControllerInfo
        {
            BaseIP = tt.BaseIp, BasePort = tt.BasePort, HostIP = tt.HostIp, HostPort = tt.HostPort,
            TFTPPort = tt.TftpPort, ControllerType = "Emulator", DeviceType = TurntableHardwareSettings.Default.DeviceType,
        };
    }

    /// <summary>The platform as a user adds it by hand in the device list.</summary>
    public ManuallyAddedDeviceConnectionInfo PlatformConnection()
    {
        var ip = IPAddressSettings.Default;
        return new ManuallyAddedDeviceConnectionInfo(ip.HostIp, ip.HostPort, ip.BaseIp, ip.BasePort, TftpPort)
        {
            MotionControllerType = MotionControllerTypes.Emulator,
        };
    }

    /// <summary>A started MotionBase connected to the emulated platform, parameters read.</summary>
    public async Task<MotionBase> ConnectAsync()
    {
        var motion = new MotionBase();
        motion.Start();
        motion.Connect(PlatformConnection());
        await TestEnvironment.WaitUntil(() => motion.IsConnected, 15_000, "the platform link");
        return motion;
    }

    /// <summary>A turntable client set to the emulated turntable, as the user enters its addresses.</summary>
    public static TurntableClient PointAtTurntable(TurntableClient client)
    {
        var tt = TurntableIPAddressSettings.Default;
        client.LocalIP = tt.HostIp;
        client.LocalPort = tt.HostPort;
        client.RemoteIP = tt.BaseIp;
        client.RemotePort = tt.BasePort;
        client.TftpPort = tt.TftpPort;
        return client;
    }

    /// <summary>
    /// The emulated platform back in OFF at once from any state (running, follow-up), without driving
    /// it down first, where the next test expects it. Off becomes the command the device keeps acting
    /// on (sent by <paramref name="motion"/> too when given), so nothing powers it up again.
    /// </summary>
    public Task PlatformOffAsync(MotionBase? motion = null) => TestEnvironment.WaitUntil(() =>
    {
        if (Platform.StatusWord == eState.STATE_OFF && Platform.CommandWord == eCommandWord.COMMAND_Off) return true;
        motion?.PowerOff();
        Platform.DigitalInputs = 0;
        Platform.CommandWord = eCommandWord.COMMAND_Off;
        Platform.StatusWord = eState.STATE_OFF;
        return false;
    }, what: "the platform OFF");

    public void Dispose()
    {
        SearchResponder.Dispose();
        Turntable.Dispose();
        Parameters.Dispose();
    }
}
