/*
 * Tests the turntable client against the emulated turntable, and tests the parameter-read rules
 * without a link. The linked tests enable a client and wait for the limits fetched over TFTP. They
 * then drive the client through power off, power up and positioning, checking both the client's
 * state and the emulator's. Every linked test disables its client in finally. The rules tests use
 * the client's test hooks to stand in for the link and the read, and check retry counts, the
 * classification of read failures and how limits are derived from the parameters.
 */
using System.Diagnostics;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Tests.Emulator;
using static MotionHost.Tests.TestEnvironment;

namespace MotionHost.Tests.Devices;

/// <summary>The turntable client against the emulated turntable (127.0.0.2, host side 127.0.0.1).</summary>
[Collection(nameof(EmulatorCollection))]
public class TurntableClientTests(EmulatorHost emulator)
{
    /// <summary>Connected, limits read, powered up and turned to 0°: the known state of each test.</summary>
    private static async Task<TurntableClient> ReadyAsync(TurntableClient client)
    {
        // PointAtTurntable aims the client at the emulator and returns it, so the enable applies
        // to the aimed client.
        EmulatorHost.PointAtTurntable(client).IsEnable = true;
        await WaitUntil(() => client.Limits != null, what: "the turntable limits over TFTP");
        // Powering off first gives a known start whatever the previous test left; power-up must be
        // reached before SendValue.
        client.PowerOff();
        await WaitUntil(() => client.StatusWord == eState.STATE_OFF, what: "turntable OFF");
        client.PowerUp();
        await WaitUntil(() => client.StatusWord == eState.STATE_PoweredUp, what: "turntable powered up");
        client.SendValue(0);
        // Both status and angle must hold, so the wait cannot end on a Running state reached
        // before the move.
        await WaitUntil(() => client.StatusWord == eState.STATE_Running && client.Angle == 0, what: "turntable at 0°");
        return client;
    }

    [Fact]
    public async Task TheClientReadsItsLimitsPowersUpTurnsTheTableAndPowersOff()
    {
        var client = EmulatorHost.PointAtTurntable(new TurntableClient());
        client.IsEnable = true;
        try
        {
            await WaitUntil(() => client.Limits != null, what: "the turntable limits over TFTP");
            var paras = TurntableGeneralParasSettings.Default;
            // Speed and acceleration come through as in the file, while the roll range is kept 10°
            // inside the file's minimum and maximum.
            Assert.Equal(new TurntableLimits(paras.MaxAngVel, paras.MaxAngAcc, paras.MinRoll + 10, paras.MaxRoll - 10), client.Limits);
            Assert.Equal(TurntableInfoSettings.Default.Version, client.Version);
            Assert.False(client.IsParametersReadFailed);

            client.PowerOff();
            // Waits for both sides, since the client learns the emulator's state only from a later
            // status frame.
            await WaitUntil(() => emulator.Turntable.StatusWord == eState.STATE_OFF && client.StatusWord == eState.STATE_OFF, what: "OFF");
            Assert.True(client.IsServoOff);
            Assert.False(client.IsServoEnabled);

            client.PowerUp();
            await WaitUntil(() => client.StatusWord == eState.STATE_PoweredUp, what: "powered up");
            Assert.True(client.IsServoEnabled);

            client.SendValue(30);
            await WaitUntil(() => client.Angle == 30, what: "30°");
            Assert.Equal(eState.STATE_Running, emulator.Turntable.StatusWord);
            Assert.Equal(30, emulator.Turntable.Angle);

            // Every position passes the limits: beyond them the table stops at the margin.
            client.SendValue(20000);
            // 20000° is far out of range; the table stops at MaxAngle, and TargetValue shows the
            // clamped value rather than the requested one.
            await WaitUntil(() => client.Angle == client.Limits!.MaxAngle, what: "the upper limit");
            Assert.Equal(client.Limits!.MaxAngle, client.TargetValue);

            client.PowerOff();
            await WaitUntil(() => client.StatusWord == eState.STATE_OFF, what: "OFF again");
            Assert.True(client.IsServoOff);
        }
        finally
        {
            client.IsEnable = false;
        }
    }

    [Fact]
    public async Task ARampStepsTowardsTheTargetAndEndsOnArrivalOrWhenADirectCommandCutsIn()
    {
        var client = await ReadyAsync(new TurntableClient());
        try
        {
            var watch = new Stopwatch();
            var seen = new List<(double Seconds, float Angle)>();
            // Tick records the angle with the time since start; the list is locked because Tick
            // may fire on another thread.
            client.Tick += (_, _) => { lock (seen) seen.Add((watch.Elapsed.TotalSeconds, client.Angle)); };
            watch.Start();
            // The ramp form of SendValue returns a task that ends with the ramp; WaitAsync bounds
            // the wait to 5 s.
            await client.SendValue(10, 50).WaitAsync(TimeSpan.FromSeconds(5));

            // 10° at 50°/s takes 0.2 s at least: the table never runs ahead of the ramp nor turns
            // back, and the wait ends within 0.5° of the target.
            Assert.True(watch.Elapsed.TotalSeconds >= 0.18, $"{watch.Elapsed.TotalSeconds} s");
            // The range follows from the wait ending within 0.5° of the target.
            Assert.InRange(client.Angle, 9.5f, 10f);
            (double Seconds, float Angle)[] angles;
            lock (seen) angles = [.. seen];
            // The ramp allows at most 50·t degrees at t seconds, plus 0.6° of slack; at 0.1 s, for
            // example, the angle may be at most 5.6°.
            Assert.All(angles, a => Assert.True(a.Angle <= 50 * a.Seconds + 0.6, $"{a.Angle}° at {a.Seconds:0.000} s"));
            // Consecutive samples never decrease, so the table never turns back during the ramp.
            Assert.All(angles.Zip(angles.Skip(1)), p => Assert.True(p.Second.Angle >= p.First.Angle, $"{p.First} -> {p.Second}"));

            // A slow ramp to −100° is at once superseded by a direct position, so the ramp's task
            // ends canceled instead of completing.
            var abandoned = client.SendValue(-100, 10);
            client.SendValue(5);
            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned.WaitAsync(TimeSpan.FromSeconds(2)));
            await WaitUntil(() => client.Angle == 5, what: "the direct command");
        }
        finally
        {
            client.PowerOff();
            client.IsEnable = false;
        }
    }

    [Fact]
    public async Task WithoutLimitsTheClientSendsNoPosition()
    {
        // The parameter read is overridden to fail, so the client connects but never gets limits.
        var client = EmulatorHost.PointAtTurntable(new TurntableClient { Test_ReadParametersOverride = () => false });
        client.IsEnable = true;
        try
        {
            await WaitUntil(() => client.IsConnected, what: "the turntable link");
            client.PowerOff();
            await WaitUntil(() => client.StatusWord == eState.STATE_OFF, what: "OFF");
            client.PowerUp();
            await WaitUntil(() => client.StatusWord == eState.STATE_PoweredUp, what: "powered up");

            client.SendValue(20);
            // With no limits, the ramp form returns a task that is already canceled.
            Assert.True(client.SendValue(20, 10).IsCanceled);
            var frames = client.ReceiveCount;
            // More than 20 further status frames give the emulator time to act on any position
            // sent; it must still be only powered up.
            await WaitUntil(() => client.ReceiveCount > frames + 20, what: "status frames");
            Assert.Equal(eState.STATE_PoweredUp, emulator.Turntable.StatusWord);
            Assert.Null(client.Limits);
        }
        finally
        {
            client.PowerOff();
            client.IsEnable = false;
        }
    }

    [Fact]
    public async Task AMissingParameterFileIsNamedAndTheReadIsRetriedUntilTheFileIsBack()
    {
        // Moving the emulator's Info.json aside makes the read fail for a missing file; finally
        // puts it back if the test stops early.
        var info = Path.Combine(TurntableIPAddressSettings.ParameterDirectory, "Info.json");
        var aside = info + ".aside";
        File.Move(info, aside);
        var client = EmulatorHost.PointAtTurntable(new TurntableClient { Test_ReadRetryDelays = [TimeSpan.FromSeconds(1)] });
        try
        {
            client.IsEnable = true;
            await WaitUntil(() => client.IsParametersReadFailed, what: "the failed read");
            Assert.Equal(TurntableParametersFailureKind.FileMissing, client.ParametersFailure!.Kind);
            Assert.Equal("Info.json", client.ParametersFailure.FileName);
            Assert.Null(client.Limits);

            File.Move(aside, info);
            // Once the file is back, a later retry succeeds and clears the recorded failure.
            await WaitUntil(() => client.Limits != null, what: "the retried read");
            Assert.False(client.IsParametersReadFailed);
            Assert.Null(client.ParametersFailure);
        }
        finally
        {
            if (File.Exists(aside)) File.Move(aside, info);
            client.IsEnable = false;
        }
    }
}

/// <summary>The rules the turntable's parameter read rests on, without a link.</summary>
public class TurntableParameterRulesTests
{
    [Fact]
    public async Task AFailedReadRunsThreeTimesAtMostAndStopsWhenTheLinkDrops()
    {
        var reads = 0;
        var client = new TurntableClient
        {
            Test_IsConnectedOverride = true,
            Test_ReadRetryDelays = [TimeSpan.FromMilliseconds(1)],
        };
        // Each read counts itself and fails; with the link reported up, the loop stops after three
        // reads.
        client.Test_ReadParametersOverride = () => { Interlocked.Increment(ref reads); return false; };
        client.Test_RequestReadParameters();
        // Test_IsReadingParameters goes false once the loop has ended, whichever rule ended it.
        await WaitUntil(() => !client.Test_IsReadingParameters, what: "the read loop to end");
        Assert.Equal(3, reads);

        reads = 0;
        // This read also reports the link down, so the loop stops after this first read without
        // retrying.
        client.Test_ReadParametersOverride = () => { Interlocked.Increment(ref reads); client.Test_IsConnectedOverride = false; return false; };
        client.Test_RequestReadParameters();
        await WaitUntil(() => !client.Test_IsReadingParameters, what: "the read loop to end");
        Assert.Equal(1, reads);
    }

    [Fact]
    public void AReadFailureIsClassifiedByItsCause()
    {
        // A local helper, so each case varies only the exception and the device's TFTP error kind.
        TurntableParametersFailureKind Kind(Exception ex, DeviceTftpErrorKind? device) => TurntableClient.Classify(ex, device, "GeneralParas.json").Kind;

        // The device kind decides for an IOException: FileNotFound means missing and Network means
        // communication, while with no kind it is Unknown. An ApplicationException is unreadable
        // with FileLocked and invalid content with no kind.
        Assert.Equal(TurntableParametersFailureKind.FileMissing, Kind(new IOException(), DeviceTftpErrorKind.FileNotFound));
        Assert.Equal(TurntableParametersFailureKind.TftpCommunication, Kind(new IOException(), DeviceTftpErrorKind.Network));
        Assert.Equal(TurntableParametersFailureKind.FileUnreadable, Kind(new ApplicationException(), DeviceTftpErrorKind.FileLocked));
        Assert.Equal(TurntableParametersFailureKind.InvalidFileContent, Kind(new ApplicationException(), null));
        Assert.Equal(TurntableParametersFailureKind.Unknown, Kind(new IOException(), null));
        // A bad value is named as such even when the device also reported an error.
        var invalid = Assert.Throws<TurntableParameterInvalidException>(() => TurntableLimits.From(new BaseParas()));
        // A BaseParas left at its defaults fails validation, and that exception wins over the
        // Network kind.
        Assert.Equal(TurntableParametersFailureKind.InvalidParameterValue, Kind(invalid, DeviceTftpErrorKind.Network));
    }

    [Fact]
    public void LimitsTakeTheTightestSpeedAndKeepAMarginInsideTheRollRange()
    {
        // Only MaxRoll varies between cases.
        BaseParas Paras(float maxRoll) => new()
        {
            MaxAngVel = 500, MaxStrokeVel = 400, MaxAngAcc = 300, MaxStrokeAcc = 100, GearRatio = 100, MotorMaxRPM = 3000,
            Stroke = 180, MaxRoll = maxRoll, MinRoll = -90,
        };

        // The motor allows 3000 rpm / 100 = 180°/s, of which 90 % is used.
        Assert.Equal(new TurntableLimits(162, 100, -80, 170), TurntableLimits.From(Paras(maxRoll: 200)));
        // Acceleration takes the smaller of 300 and 100. The upper bound of 170 lies 10 below the
        // Stroke of 180, which is less than MaxRoll 200, while the lower bound is −90 + 10. Clamp
        // lifts −1000 to −80.
        Assert.Equal(-80, TurntableLimits.From(Paras(200)).Clamp(-1000));

        // With MaxRoll −75, the upper bound falls below the lower one, and the exception reports
        // (Stroke, MinRoll, MaxRoll).
        var empty = Assert.Throws<TurntableParameterInvalidException>(() => TurntableLimits.From(Paras(maxRoll: -75)));
        Assert.Equal((180f, -90f, -75f), empty.Range);
        // With only MaxAngVel set, MaxStrokeVel is the zero value the check names.
        var zero = Assert.Throws<TurntableParameterInvalidException>(() => TurntableLimits.From(new BaseParas { MaxAngVel = 1 }));
        Assert.Equal(nameof(BaseParas.MaxStrokeVel), zero.ParameterName);
    }
}
