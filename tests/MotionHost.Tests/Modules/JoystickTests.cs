using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using MessageBox.Shared;
using Microsoft.Win32.SafeHandles;
using MotionHost.AppServices.Services;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.Script;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using Prism.Events;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.Modules;

/// <summary>
/// The joystick window's view model as the shell builds it from its container, over a MotionBase
/// on the emulated platform: the six-axis joystick is a Modbus TCP peer on 127.0.0.1 that the test
/// runs, the knob a serial device on a pseudo-terminal, the turntable the emulated one.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class JoystickTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own scratch folder, and
    /// Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("joystick-").FullName;

    /// <summary>The window saves the joystick settings file when it opens; the settings folder is left as found.</summary>
    private readonly string _settingsFile = Path.Combine(JsonStorage.RootDirectory, "JoystickSettings.json");
    /// <summary>
    /// This is read when the instance is constructed, before any test opens the window. Dispose
    /// therefore knows whether the settings file existed beforehand.
    /// </summary>
    private readonly bool _hadSettingsFile = File.Exists(Path.Combine(JsonStorage.RootDirectory, "JoystickSettings.json"));

    /// <summary>
    /// Deletes only a settings file the test created. A file the user already had is kept as the
    /// window last saved it.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(_dir, recursive: true);
        // If the file did not exist when the test started, the window created it, so it is removed
        // here.
        if (!_hadSettingsFile) File.Delete(_settingsFile);
    }

    /// <summary>
    /// The view model comes from the same container the shell builds, so its clients and services
    /// are the shared singletons over the given MotionBase. A fresh MessageBoxManager collects
    /// refusals for Messages to read instead of showing them.
    /// </summary>
    private static (ContainerExtension Container, JoystickWindowViewModel ViewModel) Join(MotionBase motion)
    {
        var container = CreateContainer(motion);
        var vm = container.Resolve<JoystickWindowViewModel>();
        vm.MessageBoxManager = new MessageBoxManager();
        return (container, vm);
    }

    private static string[] Messages(JoystickWindowViewModel vm)
    {
        // Copies the messages while holding the manager's SyncRoot, so assertions compare a fixed
        // array rather than a collection that may still change.
        lock (vm.MessageBoxManager!.SyncRoot) return vm.MessageBoxManager.MessageBoxes.Select(b => b.Message!).ToArray();
    }

    /// <summary>Powered up, then down at the origin in follow-up, as manual mode needs it.</summary>
    private async Task PlatformAtOriginAsync(MotionBase motion)
    {
        // Switching off first means every test starts from the same state, whatever an earlier
        // test left behind.
        await emulator.PlatformOffAsync(motion);
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        // Manual mode is accepted only from follow-up with the actuators at the bottom, so this
        // order (power up, follow-up, wait for near-zero strokes) must stay.
        await motion.FollowUpAndWait();
        // A stroke under 2 counts as at the origin, which allows for the emulator's settling
        // error.
        await WaitUntil(() => motion.Actuators.All(a => Math.Abs(a.Stroke) < 2), what: "the platform at its origin");
    }

    /// <summary>The joystick's raw count for a deflection, with the default calibration 996..4960.</summary>
    private static ushort Raw(float percent) => (ushort)Math.Round(996 + percent / 100 * (4960 - 996));

    [Fact]
    public async Task TheJoystickDrivesThePlatformInFollowUpAndLosingItStopsTheFollowing()
    {
        using var joystick = new ModbusJoystick();
        // The static default settings point the joystick client at the local server before the
        // view model is resolved and connected. The port is the one the OS picked for the
        // listener.
        JoystickSettings.Default.DeviceIp = "127.0.0.1";
        JoystickSettings.Default.DevicePort = joystick.Port;
        using var motion = await emulator.ConnectAsync();
        var (_, vm) = Join(motion);
        var client = vm.Joystick6AxesClient;
        try
        {
            // The platform must already be at its origin before manual mode is asked for further
            // down.
            await PlatformAtOriginAsync(motion);
            // Set with a single value fills all six axes, so every axis sits at half deflection
            // while the client connects.
            joystick.Set(Raw(50));
            vm.Connect();
            // A half deflection reads about 50 %, so above 40 on every axis shows that the client
            // has polled real register values, not its initial zeros.
            await WaitUntil(() => client.IsConnected && client.Sensor.ToArray().All(v => v > 40), what: "the joystick's axes");

            // A deflected stick refuses manual mode; back at rest it is accepted.
            vm.IsEnable = true;
            // Setting IsEnable is refused and reverts at once, because the stick is deflected.
            Assert.False(vm.IsEnable);
            Assert.Equal(["LangResJoystickNotBottom"], Messages(vm));
            joystick.Set(Raw(0));
            // Raw(0) is the calibration floor, so every axis should read near 0 %. The wait allows
            // for the client's polling delay.
            await WaitUntil(() => client.Sensor.ToArray().All(v => v <= 1), what: "the stick at rest");
            vm.IsEnable = true;
            Assert.True(vm.IsEnable && vm.IsManualModeSelected);

            // Each axis drives its actuator's stroke in percent.
            float[] target = [10, 20, 30, 40, 50, 60];
            // Each axis gets its own count, for example axis 3 gets Raw(40) = 996 + 0.4 × 3964 ≈
            // 2582.
            joystick.Set([.. target.Select(Raw)]);
            await WaitUntil(() =>
            {
                // The last frame the emulated platform received; Var11 to Var16 carry the six
                // per-actuator values of a follow-up command.
                var h2m = emulator.Platform.H2M;
                float[] sent = [h2m.Var11, h2m.Var12, h2m.Var13, h2m.Var14, h2m.Var15, h2m.Var16];
                // The percentages in the command must match the deflections to within 0.2, which
                // checks the calibration round trip through Raw.
                return h2m.MessageID == eMessageID.ActuatorFollowUp_CommandData && sent.Zip(target).All(p => Math.Abs(p.First - p.Second) < 0.2f);
            }, what: "the follow-up command of the deflected stick");
            // Strokes are compared as ratios to actuator 0, which targets 10 %, so actuator 5
            // should stand at 60 / 10 = 6 times actuator 0's stroke, within 0.02. This avoids
            // depending on the absolute stroke length in millimetres.
            await WaitUntil(() => motion.Actuators.Zip(target).All(p => Math.Abs(p.First.Stroke / motion.Actuators[0].Stroke - p.Second / 10) < 0.02f),
                what: "the strokes to follow");
            Assert.Equal(eState.STATE_ActuatorFollowUp, motion.StatusWord);

            // The joystick goes away: no command follows its last answer, until and after its
            // watchdog notices.
            joystick.Dispose();
            // First lets a few status frames pass after the server is gone, so any command already
            // in flight is counted before the sequence number is recorded.
            var frames = motion.ReceiveCount;
            await WaitUntil(() => motion.ReceiveCount > frames + 2, what: "status frames");
            // SequenceCount identifies the last command received, so an unchanged value later
            // proves no further command was sent.
            var lastCommand = emulator.Platform.H2M.SequenceCount;
            await WaitUntil(() => !client.IsConnected, what: "the joystick watchdog");
            frames = motion.ReceiveCount;
            // Twenty more status frames after the watchdog disconnect give the view model time to
            // send a stale command if it were going to.
            await WaitUntil(() => motion.ReceiveCount > frames + 20, what: "status frames");
            Assert.Equal(lastCommand, emulator.Platform.H2M.SequenceCount);
            // The platform stays in follow-up; losing the stick stops the commands but does not
            // change the platform's state.
            Assert.Equal(eState.STATE_ActuatorFollowUp, motion.StatusWord);

            // Manual mode again while the platform stands raised: refused.
            vm.IsEnable = false;
            // Switching manual mode off and on again re-runs the entry checks. The actuators are
            // now raised, so the controller-not-bottom check refuses it.
            vm.IsEnable = true;
            Assert.False(vm.IsEnable);
            // Only the newest message is checked, because the earlier stick refusal is still in
            // the list.
            Assert.Equal("LangResControllerNotBottom", Messages(vm)[^1]);
        }
        finally
        {
            // Disconnecting before switching off stops the view model from commanding a platform
            // that is going down.
            vm.Disconnect();
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task TheKnobTurnsTheTurntableFromItsSerialFramesCountingWholeTurns()
    {
        using var motion = await emulator.ConnectAsync();
        var (_, vm) = Join(motion);
        // The turntable client used here is the one PointAtTurntable returns for the shared
        // default client.
        var turntable = EmulatorHost.PointAtTurntable(TurntableClient.Default);
        using var knobDevice = new KnobDevice();
        var knob = vm.KnobClient;
        try
        {
            await PlatformAtOriginAsync(motion);
            turntable.IsEnable = true;
            // Limits arrive only once the client is enabled; powering up before that point is not
            // attempted.
            await WaitUntil(() => turntable.Limits != null, what: "the turntable limits");
            // Powering off first gives a known OFF state, then a power-up and a 0° command put the
            // turntable running at 0.
            turntable.PowerOff();
            await WaitUntil(() => turntable.StatusWord == eState.STATE_OFF, what: "turntable OFF");
            turntable.PowerUp();
            await WaitUntil(() => turntable.StatusWord == eState.STATE_PoweredUp, what: "turntable powered up");
            turntable.SendValue(0);
            await WaitUntil(() => turntable.StatusWord == eState.STATE_Running && turntable.Angle == 0, what: "turntable at 0°");

            // The knob on its port, as the knob client opens it once the port is found (by a WMI
            // lookup of the USB bridge, which runs only on Windows); its read ticks driven here.
            var reader = new SerialPortDataReader(knobDevice.PortName, 115200);
            // The knob client would normally open its reader only after a WMI port search, which
            // is Windows-only. The private field is set directly so the client reads the
            // pseudo-terminal.
            typeof(KnobClient).GetField("_serialPortDataReader", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(knob, reader);
            // The read timer's handler is invoked directly, so the test controls exactly how many
            // reads happen.
            var tick = typeof(KnobClient).GetMethod("SerialReadTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Invokes the handler count times. After each call it waits up to 2 s for the reader's
            // reply count to rise, so every tick has its answer before the next one.
            async Task Ticks(int count)
            {
                for (var i = 0; i < count; i++)
                {
                    var replies = reader.ReceiveCount;
                    // The handler is called with a null sender and null event args.
                    tick.Invoke(knob, [null, null]);
                    var deadline = DateTime.UtcNow.AddSeconds(2);
                    while (reader.ReceiveCount == replies)
                    {
                        Assert.True(DateTime.UtcNow < deadline, "the knob answers each read request");
                        await Task.Delay(1);
                    }
                }
            }

            // Position is still 0, so a dozen answered reads should leave the client connected and
            // reading 0°.
            await Ticks(12);
            Assert.True(knob.IsConnected);
            Assert.Equal(0, knob.Angle, 3);
            // The knob must be enabled before manual mode so the turntable follows the knob.
            vm.IsKnobEnable = true;
            vm.IsEnable = true;
            Assert.True(vm.IsManualModeSelected);

            // Turned back across zero, 5° a read, to 310°: one turn down, -50° scaled by 0.2.
            for (var position = 355; position >= 310; position -= 5)
            {
                knobDevice.Position = position;
                // One answered read per position, so no step in the turn-back is skipped.
                await Ticks(1);
            }
            // Many more reads at 310° give the angle time to settle before it is checked.
            await Ticks(150);
            Assert.Equal(-1, knob.NumberOfTurns);
            // 310 − 360 = −50°, scaled by 0.2, gives −10°. The ±0.5 range allows for integer
            // truncation of the count in KnobDevice.
            Assert.InRange(knob.Angle, -10.5f, -9.5f);
            // The emulated turntable must reach the knob's angle, and the following error must not
            // have tripped on the way.
            await WaitUntil(() => Math.Abs(emulator.Turntable.Angle - knob.Angle) < 0.2f, what: "the turntable to follow the knob");
            Assert.False(vm.IsFollowingErrorExceeded);
        }
        finally
        {
            // The knob is disabled first so that disconnecting does not leave the turntable
            // following a stale angle.
            vm.IsKnobEnable = false;
            vm.Disconnect();
            knob.Disconnect();
            turntable.PowerOff();
            turntable.IsEnable = false;
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public async Task TheKnobsRepliesAreFoundInTheSerialStreamWhateverComesBetween()
    {
        using var knobDevice = new KnobDevice();
        // The reader opens the slave side of the same pseudo-terminal at the knob's baud rate,
        // with no client in between.
        using var reader = new SerialPortDataReader(knobDevice.PortName, 115200);

        // A stray byte, then a reply split in two, its count high byte first.
        knobDevice.Send(0xFF, 0x01, 0x03);
        knobDevice.Send(0x02, 0x40, 0x00, 0xB9, 0x84);
        await WaitUntil(() => reader.ReceiveCount == 1, what: "the first reply");
        // The count is taken high byte first, so 40 00 reads as 0x4000.
        Assert.Equal(0x4000, reader.Value);

        // A frame of another function is skipped; the reply after it is read.
        knobDevice.Send(0x01, 0x06, 0x02, 0x12, 0x34, 0x00, 0x00, 0x01, 0x03, 0x02, 0xFF, 0xFE, 0x00, 0x00);
        await WaitUntil(() => reader.ReceiveCount == 2, what: "the second reply");
        Assert.Equal(0xFFFE, reader.Value);
    }

    [Fact]
    public async Task BehindTheLicenceAStrokeScriptPlaysInFollowUpPausesResumesAndStops()
    {
        var file = Path.Combine(_dir, "stroke.csv");
        // 400 rows with all six strokes equal, rising 0.05 per row from 10 to 29.95 (row 100 is
        // 15). The header names the stroke columns so the file is recognised as a stroke script.
        File.WriteAllLines(file, Enumerable.Range(0, 400).Select(i => $"{10 + i * 0.05f},{10 + i * 0.05f},{10 + i * 0.05f},{10 + i * 0.05f},{10 + i * 0.05f},{10 + i * 0.05f}")
            .Prepend("Stroke1,Stroke2,Stroke3,Stroke4,Stroke5,Stroke6"));
        using var motion = await emulator.ConnectAsync();
        var (_, vm) = Join(motion);
        var player = vm.ScriptPlayer;
        try
        {
            await emulator.PlatformOffAsync(motion);
            motion.PowerUp();
            // Only powered up, not in follow-up: starting the script must itself put the platform
            // into follow-up, as asserted below.
            await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");

            // As an input of the main screen asks it, past the licence check: the script plays in follow-up.
            Assert.True(vm.PlayStrokeScript(file, resumeIfLoaded: true));
            // Waiting past index 20 shows the script is advancing, not merely flagged as playing.
            await WaitUntil(() => player.IsPlaying && player.Index > 20, what: "the script to play");
            Assert.Equal(file, player.SourceFileName);
            Assert.Equal(eState.STATE_ActuatorFollowUp, motion.StatusWord);

            // Paused, then played again from the same file, it goes on from there.
            Assert.True(vm.PauseStrokeScript(file));
            await WaitUntil(() => !player.IsPlaying, what: "the pause");
            var paused = player.Index;
            Assert.True(paused > 20);
            // resumeIfLoaded with the same file goes on from the paused index, so the index must
            // not fall below the paused value.
            Assert.True(vm.PlayStrokeScript(file, resumeIfLoaded: true));
            await WaitUntil(() => player.IsPlaying, what: "the script to go on");
            Assert.True(player.Index >= paused);

            Assert.True(vm.StopStrokeScript(file));
            // A stop resets the index to 0, unlike a pause.
            await WaitUntil(() => !player.IsPlaying && player.Index == 0, what: "the stop");
        }
        finally
        {
            // Stopping the player directly also covers a failure partway through, before the view
            // model's own stop.
            player.Stop();
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public void ThePlaybackTakesOnlyStrokeScriptsAndLeavesAnotherFilesScriptAlone()
    {
        using var motion = new MotionBase();
        // As the App registers it: the joystick window's view model plays the main screen's stroke scripts.
        var container = CreateContainer(motion);
        // The same two registrations as the App, so the view model and the playback interface
        // resolve to one instance.
        container.RegisterSingleton<JoystickWindowViewModel>();
        container.RegisterSingleton<IStrokeScriptPlayback>(c => c.Resolve<JoystickWindowViewModel>());
        // Resolving every IStrokeScriptPlayback registration must give exactly one, the view model
        // itself.
        var playback = container.Resolve<IEnumerable<IStrokeScriptPlayback>>().Single();
        var vm = container.Resolve<JoystickWindowViewModel>();
        Assert.Same(vm, playback);
        var player = container.Resolve<ScriptPlayer>();
        var stroke = Path.Combine(_dir, "stroke.csv");
        // Two stroke rows under stroke headers.
        File.WriteAllLines(stroke, ["Stroke1,Stroke2,Stroke3,Stroke4,Stroke5,Stroke6", "10,10,10,10,10,10", "20,20,20,20,20,20"]);
        var pose = Path.Combine(_dir, "pose.csv");
        // The pose file has pose columns instead, which the playback must turn down.
        File.WriteAllLines(pose, ["Pitch,Roll,Yaw,Sway,Surge,Heave", "1,0,0,0,0,100", "2,0,0,0,0,100"]);

        // Without a joystick licence the service refuses every request and loads nothing.
        Assert.False(vm.IsLicensed);
        // The interface method runs the licence check first, so nothing loads and the player's
        // script stays null.
        Assert.False(playback.TryPlayStrokeScript(stroke, false));
        Assert.Null(player.Script);

        // Behind the licence check.
        Assert.False(vm.PlayStrokeScript(Path.Combine(_dir, "missing.csv"), false));
        // A pose script is refused before loading, so the player still has no script.
        Assert.False(vm.PlayStrokeScript(pose, false));
        Assert.Null(player.Script);

        // Loaded, but the platform is not connected: not started.
        Assert.False(vm.PlayStrokeScript(stroke, false));
        Assert.Equal(stroke, player.SourceFileName);
        Assert.False(player.IsPlaying);

        // Through the interface the stop is refused without a licence, even though this file is
        // the loaded one.
        Assert.False(playback.TryStopStrokeScript(stroke));
        // Pause and stop act only on the loaded file, so naming the pose file does nothing.
        Assert.False(vm.PauseStrokeScript(pose));
        Assert.False(vm.StopStrokeScript(pose));
        // The upper-cased path still matches the loaded file, so the file-name comparison ignores
        // case.
        Assert.True(vm.StopStrokeScript(stroke.ToUpperInvariant()));
    }

    [Fact]
    public void WithoutALicenceTheWindowSaysSoAndOffersTheLicencePage()
    {
        // LicenseStatus.Default is static and shared by every test, so it is saved here and
        // restored in finally.
        var licence = LicenseStatus.Default;
        try
        {
            using var motion = new MotionBase();
            var (container, vm) = Join(motion);
            var licencePopups = 0;
            // Counts how often the licence popup event is published through the container's event
            // aggregator.
            container.Resolve<IEventAggregator>().GetEvent<ShowLicensePopupEvent>().Subscribe(() => licencePopups++);
            var closed = 0;
            vm.OnInvalidLicense += (_, _) => closed++;

            LicenseStatus.Default = null;
            Assert.False(vm.IsLicensed);
            vm.ShowLicenseTip();
            var box = vm.MessageBoxManager!.MessageBoxes.Single();
            Assert.Equal(("LangResAuthorizationRequired", "LangResNeedLicense"), (box.Title, box.Message));
            // Clicking the show-licence button both publishes the popup event and raises
            // OnInvalidLicense, once each.
            box.Click("LangResShowLicense");
            Assert.Equal((1, 1), (licencePopups, closed));
            // The box is closed so that the next ShowLicenseTip leaves exactly one box to check.
            vm.MessageBoxManager.CloseMessageBox(box);

            // A joystick licence that ran out yesterday is no licence either.
            LicenseStatus.Default = new LicenseStatus { ModuleLicenses = [new ModuleLicense("Joystick", "Joystick", true, DateTime.Now.AddDays(-1))] };
            vm.ShowLicenseTip();
            Assert.Equal("LangResLicenseHasExpired", vm.MessageBoxManager.MessageBoxes.Single().Message);

            // Manual mode needs the platform's link first.
            vm.MessageBoxManager.CloseMessageBox(vm.MessageBoxManager.MessageBoxes.Single());
            // This MotionBase was never connected, so manual mode is refused before any stick or
            // stroke check.
            vm.IsEnable = true;
            Assert.False(vm.IsEnable);
            Assert.Equal(["LangResMotionControllerNotConnected"], Messages(vm));
        }
        finally
        {
            LicenseStatus.Default = licence;
        }
    }

    /// <summary>
    /// The six-axis joystick: a Modbus TCP server on 127.0.0.1 answering function 04 (read input
    /// registers) of unit 1 with its eight registers, raw counts of the six axes first.
    /// </summary>
    private sealed class ModbusJoystick : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Port reports once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Accepted clients are kept so Dispose can close them, which ends their Serve loops.
        /// </summary>
        private readonly List<TcpClient> _clients = [];
        /// <summary>
        /// Set replaces the whole array, so Serve reads either the old values or the new ones,
        /// never a mix of the two.
        /// </summary>
        private volatile ushort[] _registers = new ushort[8];

        public ModbusJoystick()
        {
            _listener.Start();
            // The accept loop runs in the background, so the constructor returns with the server
            // already listening.
            _ = Task.Run(AcceptAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Set(params ushort[] axes)
        {
            var registers = new ushort[8];
            // Axes beyond the given ones repeat the last value, so Set(x) fills all six with x.
            // Registers 6 and 7 stay 0, and an empty call would throw.
            for (var i = 0; i < 6; i++) registers[i] = axes[Math.Min(i, axes.Length - 1)];
            _registers = registers;
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    // Waits for each client until Stop makes this throw, which the filter below
                    // treats as the end of the loop.
                    var client = await _listener.AcceptTcpClientAsync();
                    lock (_clients) _clients.Add(client);
                    // Each connection is served on its own task, so a reconnecting client does not
                    // wait for an older connection.
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                // A Modbus TCP read request is 12 bytes: a 7-byte MBAP header, the function code,
                // and big-endian start and count.
                var request = new byte[12];
                while (true)
                {
                    stream.ReadExactly(request);
                    var start = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8));
                    var count = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(10));
                    // Only unit 1 with function 04 inside the 8 registers is served. Anything else
                    // throws and closes the connection through the catch below.
                    if (request[6] != 1 || request[7] != 0x04 || start + count > 8) throw new InvalidDataException("not a read of the joystick's registers");
                    // One snapshot of the array serves the whole reply, even if Set runs
                    // meanwhile.
                    var registers = _registers;
                    var reply = new byte[9 + count * 2];
                    // The transaction and protocol ids are echoed from the request, so the client
                    // can match the reply to its request.
                    request.AsSpan(0, 4).CopyTo(reply);
                    // The MBAP length counts the unit id, function, byte count and data: for six
                    // registers, 3 + 12 = 15, in a 21-byte reply.
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), (ushort)(3 + count * 2));
                    (reply[6], reply[7], reply[8]) = (1, 0x04, (byte)(count * 2));
                    for (var i = 0; i < count; i++) BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(9 + i * 2), registers[start + i]);
                    stream.Write(reply);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException)
            {
                // The connection is closed when the peer leaves, the server stops, or a request is
                // malformed; the client then has to reconnect.
                client.Dispose();
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends AcceptAsync. Disposing the clients makes their blocking
            // reads throw, which ends each Serve.
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Dispose());
        }
    }

    /// <summary>
    /// The knob's CP210x serial device, on a pseudo-terminal: it answers each read request
    /// (01 03 00 00 00 01 84 0A) with its position count, 01 03 02 HI LO CRC.
    /// </summary>
    private sealed class KnobDevice : IDisposable
    {
        /// <summary>
        /// The read request the device waits for.
        /// </summary>
        private static readonly byte[] ReadRequest = [0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A];
        private readonly FileStream _master;

        public KnobDevice()
        {
            // Opens the master side of a new pseudo-terminal. The slave side plays the knob's
            // serial port.
            var fd = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must succeed before the slave path can be opened by the reader.
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) throw new IOException("no pseudo-terminal");
            // ptsname gives the slave device path, which the test hands to SerialPortDataReader as
            // the port name.
            PortName = Marshal.PtrToStringAnsi(ptsname(fd))!;
            // A buffer size of 1 turns off FileStream buffering, so each write reaches the slave
            // at once. The stream owns the descriptor and closes it on Dispose.
            _master = new FileStream(new SafeFileHandle(fd, ownsHandle: true), FileAccess.ReadWrite, 1);
            // A background thread, so a read blocked on the master does not keep the test process
            // alive.
            new Thread(Answer) { IsBackground = true }.Start();
        }

        public string PortName { get; }

        /// <summary>The knob's position in degrees, sent as a count of 65536 a turn.</summary>
        public volatile int Position;

        public void Send(params byte[] bytes)
        {
            // The lock keeps a test's raw Send and an answer from the reader thread from
            // interleaving on the master.
            lock (_master) _master.Write(bytes);
        }

        private void Answer()
        {
            var pending = new List<byte>();
            var buffer = new byte[64];
            try
            {
                int n;
                // Bytes can arrive split or joined, so they build up in pending until a whole
                // request can be compared.
                while ((n = _master.Read(buffer)) > 0)
                {
                    pending.AddRange(buffer.AsSpan(0, n));
                    while (pending.Count >= ReadRequest.Length)
                    {
                        // On a mismatch only one byte is dropped, so a request that starts inside
                        // a stray run of bytes is still found.
                        if (!pending.Take(ReadRequest.Length).SequenceEqual(ReadRequest))
                        {
                            pending.RemoveAt(0);
                            continue;
                        }
                        pending.RemoveRange(0, ReadRequest.Length);
                        // Degrees to a count of 65536 a turn, by integer division: 310° gives
                        // 20316160 / 360 = 56433. 360° would overflow to 0 in the ushort.
                        var count = (ushort)(Position * 65536 / 360);
                        byte[] reply = [0x01, 0x03, 0x02, (byte)(count >> 8), (byte)count, 0, 0];
                        // The CRC over the first five bytes is written low byte first, as Modbus
                        // RTU frames carry it.
                        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(5), Crc(reply.AsSpan(0, 5)));
                        Send(reply);
                    }
                }
            }
            catch (IOException)
            {
                // The port side was closed.
            }
        }

        /// <summary>
        /// CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001, shifting each byte in
        /// least significant bit first.
        /// </summary>
        private static ushort Crc(ReadOnlySpan<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Closing the master makes the blocked Read fail or return 0, which ends Answer.
        /// </summary>
        public void Dispose() => _master.Dispose();

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    }
}
