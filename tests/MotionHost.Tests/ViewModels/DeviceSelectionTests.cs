/*
 * Runs the status bar's device selector against the emulated platform, a local IOBox and search
 * replies. The tests share the per-user JSON file of devices added by hand: the first test seeds
 * it with the emulator's connection, and the others delete it so they start with no saved device.
 * Shared settings singletons for the turntable and external IO are changed for a test and put back
 * in finally blocks. Other tests in the collection read the same defaults. The device list is read
 * under the Ui lock while search replies may still be arriving.
 */
extern alias MotionHostApp;

using System.Net;
using System.Net.Sockets;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.Tests.Devices;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Settings;
using Prism.Ioc;
using ValteNo.CommonModule.Json;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The device list of the status bar: search, devices added by hand, connect.</summary>
[Collection(nameof(EmulatorCollection))]
public class DeviceSelectionTests(EmulatorHost emulator)
{
    /// <summary>
    /// The selector reads this file when it is constructed and rewrites it on add and remove. The
    /// tests write or delete it directly to set the starting list.
    /// </summary>
    private static readonly string ManualDevicesFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost", "ManuallyAddedDevices.json");

    [Fact]
    public async Task TheStatusBarListsSavedAndFoundDevicesAndConnectsToTheChosenOne()
    {
        // The platform was added by hand in an earlier session, the turntable and the IO box enabled.
        new List<ManuallyAddedDeviceConnectionInfo> { emulator.PlatformConnection() }.ToJsonFile(ManualDevicesFile);
        var turntable = TurntableSettings.Default;
        var tt = TurntableIPAddressSettings.Default;
        (turntable.IsEnabled, turntable.HostIP, turntable.HostPort, turntable.MotionBaseIP, turntable.MotionBasePort, turntable.TftpPort)
            = (true, tt.HostIp, tt.HostPort, tt.BaseIp, tt.BasePort, tt.TftpPort);
        // The IO box listens on a free port, and that port goes into the external IO settings. The
        // old host and port are kept so they can be restored.
        using var ioBox = new IOBox();
        var externalIO = ExternalIOSettings.Default;
        var ioAddress = (externalIO.ServerHost, externalIO.ServerPort);
        (externalIO.IsEnabled, externalIO.ServerHost, externalIO.ServerPort) = (true, "127.0.0.1", ioBox.Port);
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        var statusBar = container.Resolve<StatusBarViewModel>();
        var list = statusBar.DeviceSelector.DeviceConnectionInfoList;

        // The program's start: the controller links hooked, the saved devices reconnected.
        try
        {
            // Called through the extern alias into the application assembly. It hooks the
            // controller links and reconnects the devices the settings enable.
            MotionHostApp::MotionHost.DeviceLinks.Start(container);
            await WaitUntil(() => TurntableClient.Default.IsConnected && ExternalIOClient.Default.IsConnected, what: "the saved devices");
        }
        finally
        {
            // This runs in finally, so even a failed wait leaves the shared clients disabled and
            // the settings as other tests expect them.
            TurntableClient.Default.IsEnable = ExternalIOClient.Default.IsEnable = false;
            turntable.IsEnabled = externalIO.IsEnabled = false;
            (externalIO.ServerHost, externalIO.ServerPort) = ioAddress;
        }

        // The list is polled for up to six seconds, under the Ui lock, until the turntable's
        // search reply appears.
        await WaitUntil(() => { lock (Ui) return list.Any(d => d is SearchedReceiptDeviceConnectionInfo { DeviceType: DeviceTypes.Turntable }); }, 6_000, "the search replies");
        // The saved entry comes first, ahead of every found device.
        Assert.Equal(emulator.PlatformConnection(), Assert.IsType<ManuallyAddedDeviceConnectionInfo>(list[0]));
        Assert.Contains(list, d => d is SearchedReceiptDeviceConnectionInfo { DeviceType: 0 });

        statusBar.DeviceSelector.SelectedDeviceConnectionInfo = list[0];
        statusBar.TryConnect = true;
        // The link gets 15 seconds. After that, the status text must begin with the emulator's own
        // state as text, which shows that frames are flowing.
        await WaitUntil(() => statusBar.IsConnected, 15_000, "the link");
        await WaitUntil(() => motion.StatusWord == emulator.Platform.StatusWord, what: "the status frames");
        Assert.StartsWith(StatusWordConverter.StatusWordToString(emulator.Platform.StatusWord), statusBar.StatusStr);

        // Clearing TryConnect drops the link with no wait.
        statusBar.TryConnect = false;
        Assert.False(statusBar.IsConnected);
    }

    [Fact]
    public async Task DevicesAddedByHandAreCheckedListedOnTopAndKeptInTheirFile()
    {
        if (File.Exists(ManualDevicesFile)) File.Delete(ManualDevicesFile);
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        // canManuallyAdd enables the add command. The selectors made later without it still read
        // the same file.
        var selector = new DeviceSelectorViewModel(container, canManuallyAdd: true);

        selector.AddDeviceCommand.Execute();
        var box = OpenMessageBoxes().Single();
        var form = (AddDeviceViewModel)((View)box.CustomizeContent!).DataContext!;
        form.HostIPAddress = "127.0.0.1";
        // A last address part of 300 is outside 0 to 255 and gets its own warning.
        form.MotionIPAddress = "127.0.0.300";
        form.AddDeviceCommand.Execute();
        Assert.Equal("LangResInvalidMotionIPAddress", form.WarningMessage);
        form.MotionIPAddress = "127.0.0.1";
        // The host port limit lies between 49151 and 49152: 49152 is refused and 49151 is
        // accepted.
        form.HostPort = 49152;
        form.AddDeviceCommand.Execute();
        Assert.Equal("LangResInvalidHostPort", form.WarningMessage);
        form.HostPort = 49151;
        form.AddDeviceCommand.Execute();
        Assert.Equal("", form.WarningMessage);
        // Adding the same entry again gives the duplicate warning and adds no second entry.
        form.AddDeviceCommand.Execute();
        Assert.Equal("LangResThereIsAlreadyADuplicate", form.WarningMessage);
        box.Click("LangResOK");

        var added = Assert.Single(selector.ManuallyAddedDevices);
        // The motion base port was never set, so 10000 is the form's own default.
        Assert.Equal(("127.0.0.1", 49151, "127.0.0.1", 10000), (added.HostIP, added.HostPort, added.MotionBaseIP, added.MotionBasePort));
        Assert.Same(added, selector.DeviceConnectionInfoList[0]);
        // A fresh selector reads the file back, which proves the add was saved.
        Assert.Equal(added, Assert.Single(new DeviceSelectorViewModel(container).ManuallyAddedDevices));

        selector.RemoveConnectionInfo(added);
        OpenMessageBoxes().Single().Click("LangResRemove");
        // The list empties only after the confirmation click, so it is polled.
        await WaitUntil(() => selector.ManuallyAddedDevices.Count == 0, 2_000, "the removal");
        Assert.DoesNotContain(added, selector.DeviceConnectionInfoList);
        Assert.Empty(new DeviceSelectorViewModel(container).ManuallyAddedDevices);
    }

    [Fact]
    public async Task AFoundDeviceConnectsOnlyThroughTheNetworkItAnsweredOn()
    {
        if (File.Exists(ManualDevicesFile)) File.Delete(ManualDevicesFile);
        using var motion = new MotionBase();
        // The MotionBase is started so it can take search replies. The platform answers both on
        // loopback and through a second network pair.
        motion.Start();
        var statusBar = CreateContainer(motion).Resolve<StatusBarViewModel>();
        var replies = new List<SearchedReceiptDeviceConnectionInfo>();
        statusBar.DeviceSelector.MultiChannelMotionControllerSearcher.FoundOneMotionController += (_, r) => { lock (replies) replies.Add(r); };
        statusBar.DeviceSelector.SearchDevicesCommand.Execute();
        await WaitUntil(() => { lock (replies) return replies.Any(r => r.DeviceType == 0 && r.FinderIP == "127.0.0.1") && replies.Any(r => r.DeviceType == 0 && r.FinderIP != "127.0.0.1"); },
            6_000, "the platform's replies on loopback and on the veth pair");

        // Found through another network than the one its host address is on: refused, with the reason.
        // (Replies compare by their endpoints only, so the selection is cleared before each choice.)
        statusBar.DeviceSelector.SelectedDeviceConnectionInfo = null;
        statusBar.DeviceSelector.SelectedDeviceConnectionInfo = replies.First(r => r.DeviceType == 0 && r.FinderIP != "127.0.0.1");
        statusBar.TryConnect = true;
        // TryConnect falls back to false at once, and no link is tried.
        Assert.False(statusBar.TryConnect);
        Assert.Equal("LangResUnableToConnect", OpenMessageBoxes().Single().Title);
        CloseAllMessageBoxes();

        // The same device as found on the host's own address.
        statusBar.DeviceSelector.SelectedDeviceConnectionInfo = null;
        statusBar.DeviceSelector.SelectedDeviceConnectionInfo = replies.First(r => r.DeviceType == 0 && r.FinderIP == "127.0.0.1");
        statusBar.TryConnect = true;
        await WaitUntil(() => statusBar.IsConnected, 15_000, "the link");
        Assert.Empty(OpenMessageBoxes());
        statusBar.TryConnect = false;
    }

    [Fact]
    public async Task TheStatusBarFlagsTwoDevicesOnOneAddressAndAHostPortInUse()
    {
        if (File.Exists(ManualDevicesFile)) File.Delete(ManualDevicesFile);
        using var motion = new MotionBase();
        motion.Start();
        var statusBar = CreateContainer(motion).Resolve<StatusBarViewModel>();
        // The detail texts name the addresses through their placeholders.
        CurrentPlatform.GetResource = key => key switch
        {
            "LangResIpConflictDetailFromSearch" => "{IP}",
            "LangResPortConflictDetail" => "{IP}:{Port}",
            _ => key,
        };
        // Pointing the turntable's base address at the platform's makes two devices answer on one
        // address. The old address is restored in finally.
        var turntable = TurntableIPAddressSettings.Default;
        var turntableIp = turntable.BaseIp;
        turntable.BaseIp = emulator.PlatformConnection().MotionBaseIP;
        try
        {
            statusBar.DeviceSelector.SearchDevicesCommand.Execute();
            await WaitUntil(() => statusBar.IsIpConflictDetected, 6_000, "the conflict flag");
        }
        finally
        {
            turntable.BaseIp = turntableIp;
        }
        statusBar.ShowIpConflictCommand.Execute();
        // The stubbed resource makes the message simply the conflicting address put into its
        // placeholder.
        Assert.Equal(emulator.PlatformConnection().MotionBaseIP, OpenMessageBoxes().Single().Message);
        CloseAllMessageBoxes();

        // A socket on an OS-chosen loopback port holds the port that the MotionBase is then given
        // as its host port. Its motion port is any free one.
        var squatter = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)squatter.Client.LocalEndPoint!).Port;
        motion.Connect(new ManuallyAddedDeviceConnectionInfo("127.0.0.1", port, "127.0.0.1", FreeUdpPort()));
        await WaitUntil(() => statusBar.MotionBase.IsPortInUse, what: "the port conflict");
        statusBar.ShowPortConflictCommand.Execute();
        Assert.Equal($"127.0.0.1:{port}", OpenMessageBoxes().Single().Message);
        CloseAllMessageBoxes();

        // The flag (and the status bar's button bound to it) goes once the port is free.
        squatter.Dispose();
        await WaitUntil(() => !statusBar.MotionBase.IsPortInUse, what: "the port free again");
    }
}
