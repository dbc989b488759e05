/*
 * Runs the link diagnostic engine against a platform connected to the emulator: once with a
 * healthy link and a listening loopback port as the probed IO device, and once after the emulated
 * platform stops sending. PlatformStatus describes the platform as one Ethernet device, configured
 * when it has an IP. The engine turns that list, the live link and the probes into a verdict,
 * grouped items and a text report. The second test also summarizes the link events recorded since
 * the fault began.
 */
using System.Net;
using System.Net.Sockets;
using MotionHost.Core;
using MotionHost.Core.Diagnostics;
using MotionHost.Diagnostics;
using MotionHost.Tests.Emulator;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.Diagnostics;

/// <summary>
/// Shares the emulator's collection, so xUnit never runs these tests in parallel with others that
/// drive the platform.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class LinkDiagnosticsTests(EmulatorHost emulator)
{
    /// <summary>The platform as the link diagnostics panel lists it: enabled once a device is chosen.</summary>
    private static DeviceStatus[] PlatformStatus(MotionBase motion) =>
        [new DeviceStatus("运动平台", DeviceLink.Ethernet, !string.IsNullOrWhiteSpace(motion.MotionBaseIP), motion.IsConnected,
            $"{motion.MotionBaseIP}:{motion.MotionBasePort}")];

    [Fact]
    public async Task AHealthyLinkGivesAHealthyVerdictAndAReport()
    {
        using var motion = await emulator.ConnectAsync();
        // The listener only has to accept for the TCP probe of the IO port to succeed; port 0 gets
        // a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            LinkDiagnosticEngine.TcpProbeTarget[] probes = [new() { Name = "外部 IO", Host = "127.0.0.1", Port = port }];

            var report = await new LinkDiagnosticEngine().RunAsync(motion, PlatformStatus(motion), probes);

            // A host stall seen earlier in the run only turns the verdict into a warning about the host.
            Assert.Contains("设备", report.Verdict.Title);
            Assert.Contains("都连着", report.Verdict.Title);
            Assert.NotEqual(DiagnosticLevel.Error, report.Verdict.Level);
            // The discovery item must name the emulator's platform endpoint.
            Assert.Contains(report.Items, i => i.Level == DiagnosticLevel.Ok && i.Title.StartsWith("发现") && i.Detail!.Contains($"127.0.0.1:{motion.MotionBasePort}"));
            Assert.Contains(report.Items, i => i.Level == DiagnosticLevel.Ok && i.Title.StartsWith("收包正常"));
            Assert.Contains(report.Items, i => i.Level == DiagnosticLevel.Ok && i.Title == "外部 IO 端口可达");
            // The ping item is whatever this machine allows (ICMP, or the code's own fallback).
            Assert.Contains(report.Items, i => i.Detail?.StartsWith("ping 127.0.0.1") == true);

            var text = DiagnosticReportRenderer.ToText(report);
            Assert.Contains(report.Verdict.Title, text);
            Assert.Contains("【设备发现】", text);
            Assert.Contains("【链路质量】", text);
        }
        finally
        {
            // Stopping the listener frees the port whatever the asserts did.
            listener.Stop();
        }
    }

    [Fact]
    public async Task ADeviceThatStopsAnsweringIsReportedOnTheLinkAndInTheObservation()
    {
        using var motion = await emulator.ConnectAsync();
        // Events from this moment on are the ones the observation summarizes.
        var since = DateTime.UtcNow;
        // Stopping the emulator's sending makes the platform go silent to the host; the wait
        // allows 6 s for the link to be declared down.
        emulator.Platform.CanSendMsg = false;
        try
        {
            await WaitUntil(() => !motion.IsConnected, 6_000, "the link to drop");

            var report = await new LinkDiagnosticEngine().RunAsync(motion, PlatformStatus(motion), []);
            var observation = ObservationSummary.Summarize(motion.LinkEvents.SnapshotSince(since), DateTime.UtcNow - since);

            // With no serial device to compare against, every Ethernet device down points at their common path.
            Assert.Equal(DiagnosticLevel.Error, report.Verdict.Level);
            Assert.Contains("以太网设备全部异常(1 台)", report.Verdict.Title);
            Assert.Contains("公共通路", report.Verdict.Advice);
            Assert.Contains(report.Items, i => i.Level == DiagnosticLevel.Warning && i.Title == "主链路当前未连接");
            Assert.Equal(DiagnosticLevel.Error, observation.Level);
            Assert.Contains("断线 1 次", observation.Title);
        }
        finally
        {
            // Sending is restored in finally; the wait after it lets the link come back before the
            // next test uses the platform.
            emulator.Platform.CanSendMsg = true;
        }
        await WaitUntil(() => motion.IsConnected, 15_000, "the link to come back");
    }
}
