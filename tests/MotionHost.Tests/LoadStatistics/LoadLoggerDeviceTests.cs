using MotionHost.Core.Enums;
using MotionHost.LoadStatistics;
using MotionHost.Tests.Emulator;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.LoadStatistics;

/// <summary>Shares ActuatorLoadLogger.ReportDirectory with ReportStoreTests, hence the same collection.</summary>
[Collection(nameof(EmulatorCollection))]
public sealed class LoadLoggerDeviceTests(EmulatorHost emulator) : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "MotionHostLoadDevice_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task TheLoggerOnAMotionBaseRecordsTheFramesOfEachStateWhileThePlatformRuns()
    {
        // ReportDirectory is static, so it is pointed at this test's own temporary directory
        // before the logger attaches. Dispose then removes whatever report lands there.
        ActuatorLoadLogger.ReportDirectory = _dir;
        using var motion = await emulator.ConnectAsync();
        // The logger is attached only once the platform is OFF, so the session it records starts
        // from rest.
        motion.PowerOff();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF");
        var logger = ActuatorLoadLogger.AttachTo(motion);

        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        await motion.NeutralAndWait();
        await motion.RunAndWait();
        var frames = motion.ReceiveCount;
        // Waits for more than 30 frames received in Running, so that state gets a measurable share
        // of the report.
        await WaitUntil(() => motion.ReceiveCount > frames + 30, what: "frames while running");
        motion.Neutral();
        await WaitUntil(() => motion.StatusWord == eState.STATE_Neutral, what: "back to neutral");
        await motion.DescendAndWait();
        motion.PowerOff();
        await WaitUntil(() => motion.StatusWord == eState.STATE_OFF, what: "OFF again");
        motion.Disconnect();
        // The report file is written only after the session ends with the disconnect. WhenWritten
        // is awaited too, so Load reads a finished file.
        await WaitUntil(() => ActuatorLoadReportStore.List().Count == 1, what: "the report file");
        await logger.WhenWritten();

        var file = ActuatorLoadReportStore.List().Single();
        Assert.Equal("127.0.0.1", file.DeviceIp);
        var report = ActuatorLoadReportStore.Load(file.Path)!;
        Assert.Equal("127.0.0.1", report.DeviceIp);
        // Named as eState names them (a value with aliases shows under one of its names).
        double Seconds(eState state) => report.StateSeconds.GetValueOrDefault(state.ToString());
        Assert.True(Seconds(eState.STATE_Running) >= 0.3);
        Assert.True(Seconds(eState.STATE_PoweredUp) > 0 && Seconds(eState.STATE_Ascending) > 0 && Seconds(eState.STATE_Descending) > 0);
        Assert.Equal(Seconds(eState.STATE_Running), report.Running.Seconds, 6);
        Assert.Equal(Seconds(eState.STATE_Neutral), report.Neutral.Seconds, 6);
        // Powered up but not yet lifted, or back down, the platform carries no load.
        eState[] unloaded = [eState.STATE_OFF, eState.STATE_PoweringUp, eState.STATE_PoweredUp, eState.STATE_Zeroing, eState.STATE_Origin];
        Assert.Equal(report.StateSeconds.Values.Sum() - unloaded.Sum(Seconds), report.Loaded.Seconds, 6);
        // Each received frame adds FrameSeconds to exactly one state, so the summed state seconds
        // divided by FrameSeconds give back the frame count.
        Assert.Equal(report.ReceivedFrames, (long)Math.Round(report.StateSeconds.Values.Sum() / ActuatorLoadRecorder.FrameSeconds));
        Assert.Contains("设备 127.0.0.1", ActuatorLoadReportFormatter.ToText(report));
    }
}
