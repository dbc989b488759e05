/*
 * Checks three loopback links of the host: the VR compensation view model's shared-memory channels
 * and its pose math, the UDP discovery responder answering a probe, and the UDP monitor sending
 * frames to the port held in the settings. Each test drives the real component and reads back what
 * it sent or exposed. The VR test takes a platform connection from the shared emulator fixture,
 * while the discovery and monitor tests open their own sockets on ephemeral loopback ports. The
 * monitor test puts the shared settings back in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using MotionHost.Core.DataStruct;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MotionCompensation;
using MotionHost.ViewModels.Settings;
using Prism.Ioc;
using ValteNo.CommonModule;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The host's links to other programs on this machine: the VR motion compensation channel, the
/// discovery reply and the game-data monitor, all on 127.0.0.1.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class ToolsLinksTests(EmulatorHost emulator)
{
    [Fact]
    public async Task TheVrChannelNeedsNamedSharedMemoryAndTheCompensationRemovesThePlatformPose()
    {
        using var motion = await emulator.ConnectAsync();
        using var vr = CreateContainer(motion).Resolve<MotionCompensationViewModel>();
        vr.IsEnable = true;
        Assert.True(vr.IsEnable);

        // The VR side's channels are named shared memory, which only Windows has: elsewhere both
        // stay shut, frames go on being taken and nothing is sent.
        vr.EnableDataChannelCommand.Execute();
        // On Windows both maps must open and the disable command becomes executable; on any other
        // system both checks expect false.
        Assert.Equal(OperatingSystem.IsWindows(), vr.IsH2VrMmfOpened && vr.IsVr2HMmfOpened);
        Assert.Equal(OperatingSystem.IsWindows(), vr.DisableDataChannelCommand.CanExecute());
        if (!OperatingSystem.IsWindows())
        {
            // Counting status frames shows the link keeps running while the channel is shut, so a
            // DataIndexSend of 0 means nothing was sent, not that the link stalled.
            var frames = motion.ReceiveCount;
            await WaitUntil(() => motion.ReceiveCount > frames + 5, what: "status frames");
            Assert.Equal(0u, vr.DataIndexSend);
        }

        // A platform pose (mm, degrees) in OpenVR's frame (m), and the pose times its inverse is none.
        var (rw, rx, ry, rz, tx, ty, tz) = MotionMath.ConvertPlatformToOpenVR(0, 0, 0, 100, 50, 20);
        // Zero angles give the identity quaternion. The translation shows the mapping: the fourth
        // argument (100) lands on z as -0.1, the fifth (50) on x as -0.05 and the sixth (20) on y
        // as 0.02, each divided by 1000.
        Assert.Equal(Vector4.UnitW, new Vector4(rx, ry, rz, rw));
        Assert.InRange(Vector3.Distance(new Vector3(tx, ty, tz), new Vector3(-0.05f, 0.02f, -0.1f)), 0, 1e-6f);
        (rw, rx, ry, rz, tx, ty, tz) = MotionMath.ConvertPlatformToOpenVR(5, -3, 8, 100, 50, 20);
        var pose = MotionMath.CreatePoseMatrix(rw, rx, ry, rz, tx, ty, tz);
        var none = pose * pose.FastInverse();
        // Vector3.Transform treats the vectors as points, so a translation left over by the
        // inverse would fail these checks as well as a rotation.
        Assert.InRange(Vector3.Distance(Vector3.Transform(Vector3.UnitX, none), Vector3.UnitX), 0, 1e-5f);
        Assert.InRange(Vector3.Distance(Vector3.Transform(Vector3.UnitY, none), Vector3.UnitY), 0, 1e-5f);
        // The quaternion is passed w first, so (1, 0, 0, 0) is the identity and must give exactly
        // zero angles.
        var (pitch, roll, yaw) = MotionMath.QuaternionToEulerOpenVr(1, 0, 0, 0);
        Assert.Equal((0d, 0d, 0d), (pitch, roll, yaw));
    }

    [Fact]
    public async Task TheDiscoveryResponderAnswersAProbeWithThisHostsNameAndVersion()
    {
        // Default is a shared instance, so it is stopped in the finally block and other tests find
        // it off.
        var responder = DiscoveryResponder.Default;
        responder.Start();
        try
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await WaitUntil(() =>
            {
                // The probe is resent on every poll, because the responder may not be listening
                // yet or a datagram may be lost. The wait ends once any reply is queued.
                probe.Send([0x01], new IPEndPoint(IPAddress.Loopback, 10040));
                return probe.Available > 0;
            }, what: "the discovery reply");
            var reply = await probe.ReceiveAsync();
            var info = JsonNode.Parse(Encoding.UTF8.GetString(reply.Buffer))!;
            Assert.Equal("MotionHost", (string?)info["Sender"]);
            Assert.False(string.IsNullOrEmpty((string?)info["Version"]));
            // The reply comes from port 10040, the same port that was probed.
            Assert.Equal(10040, reply.RemoteEndPoint.Port);
        }
        finally
        {
            responder.Stop();
        }
    }

    [Fact]
    public async Task TheMonitorSendsEachFrameToTheAddressInTheSettings()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var settings = MainSettings.Default;
        // MainSettings.Default is shared across tests, so the old port is kept and restored in the
        // finally block.
        var port = settings.MonitorPort;
        settings.MonitorPort = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        try
        {
            UdpMonitor.Init(settings.MonitorPort, settings.MonitorIp);
            var frame = new MonitorData { Var11 = 1.5f, Var23 = -2 };
            await WaitUntil(() =>
            {
                UdpMonitor.Send(frame);
                return listener.Available > 0;
            }, what: "the monitor frame");
            var received = await listener.ReceiveAsync();
            // The datagram must be the struct's raw bytes, byte for byte.
            Assert.Equal(frame.StructToBytesSpan().ToArray(), received.Buffer);
        }
        finally
        {
            settings.MonitorPort = port;
        }
    }
}
