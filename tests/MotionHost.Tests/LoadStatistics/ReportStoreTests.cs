using MotionHost.Core.Enums;
using MotionHost.LoadStatistics;

namespace MotionHost.Tests.LoadStatistics;

/// <summary>Shares ActuatorLoadLogger.ReportDirectory with LoadLoggerDeviceTests, hence the same collection.</summary>
[Collection(nameof(MotionHost.Tests.Emulator.EmulatorCollection))]
public sealed class ReportStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "MotionHostLoadTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test gets its own report directory.
    /// </summary>
    public ReportStoreTests() => ActuatorLoadLogger.ReportDirectory = _dir;

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private static ActuatorLoadLogger Logger(string ip) => new(r =>
    {
        r.DeviceIp = ip;
        r.MotorRatedTorqueNm = 1.27f;
        r.MaxStrokeVelMmPerSec = 200;
    });

    private static void Run(ActuatorLoadLogger logger, eState state, int frames, float torque)
    {
        for (uint i = 1; i <= frames; i++)
            logger.OnFrame(state, i, [torque, torque, torque, torque, torque, torque], [100, 100, 100, 100, 100, 100], 200);
    }

    [Fact]
    public async Task ASessionReportIsSavedListedLoadedAndRendered()
    {
        Directory.CreateDirectory(_dir);
        // Names follow Load_<ip>_<yyyyMMdd_HHmmss>.json, and List reads the device and session
        // start from them.
        var older = Path.Combine(_dir, "Load_10.0.0.2_20200101_120000.json");
        var expired = Path.Combine(_dir, "Load_10.0.0.3_20000101_120000.json");
        File.WriteAllText(older, "{}");
        File.WriteAllText(expired, "{}");
        // A file last written 40 days ago counts as expired: List deletes it, as asserted below.
        File.SetLastWriteTime(expired, DateTime.Now.AddDays(-40));
        // A name that does not fit the pattern is left out of the list.
        File.WriteAllText(Path.Combine(_dir, "Load_broken.json"), "{}");

        // A session with no loaded frame writes no report.
        var idle = Logger("10.0.0.4");
        Run(idle, eState.STATE_OFF, 50, 0);
        idle.EndSession();
        await idle.WhenWritten();

        var logger = Logger("127.0.0.1");
        Run(logger, eState.STATE_Running, 300, 125);
        logger.EndSession();
        await logger.WhenWritten();

        var files = ActuatorLoadReportStore.List();
        // Newest session first. The idle, broken and expired files do not appear.
        Assert.Equal(["127.0.0.1", "10.0.0.2"], files.Select(f => f.DeviceIp));
        Assert.False(File.Exists(expired));
        Assert.Equal(new DateTime(2020, 1, 1, 12, 0, 0), files[1].SessionStart);

        var report = ActuatorLoadReportStore.Load(files[0].Path);
        Assert.NotNull(report);
        // The file name keeps whole seconds only, so the report's start is cut to the second
        // before comparing.
        Assert.Equal(files[0].SessionStart, report.SessionStart.AddTicks(-(report.SessionStart.Ticks % TimeSpan.TicksPerSecond)));
        // 300 frames came to 3.0 s of Running, which is 0.01 s per frame.
        Assert.Equal((300L, 1.27f, 3.0), (report.ReceivedFrames, report.MotorRatedTorqueNm, report.Running.Seconds));
        // A constant torque puts all 300 frames of an actuator into a single bin.
        Assert.Equal(300, report.Running.Actuators[3].TorqueHistogram[12]);

        var json = File.ReadAllText(files[0].Path);
        // ParseJson takes a single object or an array, with leading whitespace.
        Assert.Equal(2, ActuatorLoadReportStore.ParseJson($" [{json},{json}]").Length);
        Assert.Equal(300, ActuatorLoadReportStore.ParseJson(json).Single().ReceivedFrames);

        var text = ActuatorLoadReportFormatter.ToText(report);
        Assert.Contains("设备 127.0.0.1", text);
        Assert.Contains("收到 300 帧, 丢帧 0", text);
        Assert.Contains("各状态时长: STATE_Running 3s", text);
        Assert.Contains("【运行 (判过载/功率)】 共 3 秒", text);
        Assert.Contains("缸6: RMS 125.0", text);
        Assert.Contains(">100%: 3.00s", text);
        // A state with no time gets its heading and nothing under it, followed by a blank line.
        Assert.Contains("【中位静止 (看负载/重心)】 共 0 秒" + Environment.NewLine + Environment.NewLine, text);
    }
}
