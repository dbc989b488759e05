extern alias MotionHostApp;

using System.Net;
using System.Net.Sockets;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.E2E;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.Tests.ViewModels;
using MotionHost.ViewModels;
using Prism.Ioc;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace MotionHost.Tests.E2E;

/// <summary>
/// <c>MotionHost --e2e …</c> as the main window starts it: <see cref="E2ECommandLine.RunAndExitAsync"/>
/// with the host calls the runner makes (yield, shutdown) and the container the program builds. In
/// the collection of the emulator, whose platform the device run drives; the list run shares it so
/// that the two never swap the global logger under each other.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class E2ECommandLineTests(EmulatorHost emulator) : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("e2e-").FullName;

    public void Dispose()
    {
        // The runner sets the process exit code as the program ends; the test process keeps its own.
        Environment.ExitCode = 0;
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task ListMarksTheSelectedScenariosAndWritesTheWholeListToTheReportFile()
    {
        var log = new CapturedLog();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(log).CreateLogger();
        var listPath = Path.Combine(_dir, "list.tsv");

        // --filter is a chapter prefix and --only exact chapters; together both must match, so "8"
        // (not under "6") stays unmarked. Nothing connects: no container is needed.
        var exitCode = await RunAsync(null!, "--e2e", "--list", "--filter", "6", "--only", "6.2, 6.4b,8", "--report", listPath);

        Assert.Equal(0, exitCode);
        var marks = log.Events.Where(e => e.MessageTemplate.Text.Contains("{Hit}"))
            .ToDictionary(e => Value(e, "Chapter") + " " + Value(e, "Name"), e => Value(e, "Hit"));
        Assert.Equal(26, marks.Count);
        Assert.Equal(["6.2", "6.4b"], marks.Where(m => m.Value == "★").Select(m => m.Key.Split(' ')[0]).Order());

        var lines = File.ReadAllLines(listPath).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(26, lines.Length);
        Assert.Equal(["8\tJoystick", "8.5\tExternalIo"],
            lines.Where(l => l[2] != "None").Select(l => l[0] + "\t" + l[2]));
        Assert.Equal(2, lines.Count(l => l[0] == "11.1"));
    }

    /// <summary>
    /// A representative selection of the scenarios that need nothing but the controller (the whole
    /// set takes about two minutes on the emulator): the link, the feedback, a PTP move and a sine,
    /// the game-data registrations, the warning list; plus the joystick and IO-box scenarios, which
    /// their hardware gate skips. The run starts from a powered-up platform and ends descended.
    /// </summary>
    private const string Selection = "3,5,6.2,6.3,9,13,8,8.5";

    [Fact]
    public async Task DeviceRunConnectsRunsTheSelectionSkipsAbsentHardwareAndReports()
    {
        // The joystick and the IO box are absent: their addresses are closed loopback ports.
        JoystickSettings.Default.DeviceIp = "127.0.0.1";
        JoystickSettings.Default.DevicePort = ClosedTcpPort();
        ExternalIOClient.Default.ServerHost = "127.0.0.1";
        ExternalIOClient.Default.ServerPort = ClosedTcpPort();
        await emulator.PlatformOffAsync();
        emulator.Platform.CommandWord = eCommandWord.COMMAND_PowerUp;
        await TestEnvironment.WaitUntil(() => emulator.Platform.StatusWord == eState.STATE_PoweredUp, what: "the platform powered up");
        using var motion = new MotionBase();
        var container = ViewModelsHost.CreateContainer(motion);
        new GameDataModule().RegisterTypes(container);
        MotionHostApp::MotionHost.DeviceLinks.Start(container);
        var report = Path.Combine(_dir, "report.md");
        var ip = emulator.PlatformConnection();
        try
        {
            var exitCode = await RunAsync(container, "--e2e",
                "--device", $"{ip.HostIP}:{ip.HostPort}/{ip.MotionBaseIP}:{ip.MotionBasePort}/{ip.TFTPPort}",
                "--only", Selection, "--report", report);

            var rows = File.ReadAllLines(report).Where(l => l.StartsWith("| ") && !l.StartsWith("| 章节"))
                .Select(l => l.Split('|', StringSplitOptions.TrimEntries)).ToDictionary(c => c[1], c => (Outcome: c[3], Reason: c[5]));
            Assert.Equal(Selection.Split(',').Order(), rows.Keys.Order());
            Assert.Equal(("⬜ 跳过", "摇杆 未就绪"), rows["8"]);
            Assert.Equal(("⬜ 跳过", "外部IO 未就绪"), rows["8.5"]);
            Assert.All(rows.Where(r => r.Key is not ("8" or "8.5")), r => Assert.Equal("✅ 通过", r.Value.Outcome));
            Assert.Equal(0, exitCode);
            Assert.True(motion.IsConnected);
            Assert.Equal(eState.STATE_Origin, motion.StatusWord);
        }
        finally
        {
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task WithoutAUsableDeviceAddressNothingRunsAndTheExitCodeIsTwo()
    {
        using var motion = new MotionBase();
        var report = Path.Combine(_dir, "report.md");

        // The TFTP part, when given, is a bare port number.
        var exitCode = await RunAsync(ViewModelsHost.CreateContainer(motion), "--e2e",
            "--device", "127.0.0.1:10010/127.0.0.1:10000/tftp=69", "--report", report);

        Assert.Equal(2, exitCode);
        Assert.False(File.Exists(report));
    }

    [Theory]
    [InlineData("127.0.0.1:10010/127.0.0.1:10000", 69)]
    [InlineData(" 127.0.0.1:10010 / 127.0.0.1:10000 / 10069 ", 10069)]
    [InlineData("127.0.0.1:10010", null)]
    [InlineData("localhost:10010/127.0.0.1:10000", null)]
    public void TheDeviceArgumentNamesHostAndControllerEndpointsAndAnOptionalTftpPort(string device, int? tftpPort)
    {
        var info = E2ECommandLine.ParseDevice(device);

        Assert.Equal(tftpPort, info?.TFTPPort);
        if (info is null) return;
        Assert.Equal(("127.0.0.1", 10010, "127.0.0.1", 10000), (info.HostIP, info.HostPort, info.MotionBaseIP, info.MotionBasePort));
    }

    [Fact]
    public void OnlyAFailedScenarioFailsTheRun()
    {
        E2EResult Result(E2EOutcome outcome) => new("1", "a", outcome, 0);

        Assert.Equal(0, E2ECommandLine.ExitCodeFor([Result(E2EOutcome.Passed), Result(E2EOutcome.Skipped)]));
        Assert.Equal(1, E2ECommandLine.ExitCodeFor([Result(E2EOutcome.Skipped), Result(E2EOutcome.Failed), Result(E2EOutcome.Passed)]));
    }

    /// <summary>Runs the command line to its end; returns the exit code it shut the program down with.</summary>
    private static async Task<int> RunAsync(IContainerProvider container, params string[] args)
    {
        var host = new HeadlessHost();
        await Assert.ThrowsAsync<ProgramEnded>(() => E2ECommandLine.RunAndExitAsync(host, container, args));
        return host.ExitCode;
    }

    private static string? Value(LogEvent e, string property) => (e.Properties[property] as ScalarValue)?.Value?.ToString();

    private static int ClosedTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Shutdown ends the program; here it ends the call, so the runner's fallback exit of the process never arms.</summary>
    private sealed class ProgramEnded : Exception;

    /// <summary>The host as far as the command line uses it: the UI is idle at once, and Shutdown ends the program.</summary>
    private sealed class HeadlessHost : IE2EHost
    {
        public int ExitCode { get; private set; } = -1;
        public Task YieldToIdleAsync() => Task.CompletedTask;

        public void Shutdown(int exitCode)
        {
            ExitCode = exitCode;
            throw new ProgramEnded();
        }

        public Task<bool> ConfirmAsync(string title, string message) => throw new NotSupportedException();
        public Task ShowMessageAsync(string title, string message, bool warning) => throw new NotSupportedException();
        public string ShellName => throw new NotSupportedException();
        public bool IsCustomLayoutShell => throw new NotSupportedException();
        public string MainViewName => throw new NotSupportedException();
        public bool HasThreeDContentRegion => throw new NotSupportedException();
        public IReadOnlyCollection<string> ExpectedPaneIds => throw new NotSupportedException();
        public IReadOnlyCollection<string> OpenPaneIds => throw new NotSupportedException();
        public Task<IE2EWindow> OpenSettingsWindowAsync(SettingsWindowViewModel vm) => throw new NotSupportedException();
        public Task<IE2EWindow> OpenRealtimePlottingAsync() => throw new NotSupportedException();
        public void ChangeLanguage(string lang) => throw new NotSupportedException();
        public void LoadDefaultLanguage() => throw new NotSupportedException();
    }

    private sealed class CapturedLog : ILogEventSink
    {
        private readonly List<LogEvent> _events = [];

        public LogEvent[] Events
        {
            get { lock (_events) return _events.ToArray(); }
        }

        public void Emit(LogEvent logEvent)
        {
            lock (_events) _events.Add(logEvent);
        }
    }
}
