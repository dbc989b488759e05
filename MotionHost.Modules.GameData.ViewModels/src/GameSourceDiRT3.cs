/*
 * Receives DiRT 3 telemetry over UDP on the loopback and turns each 152-byte packet into pose
 * values through DiRT3Calculator. It publishes each value both raw and through a per-channel
 * interpolator. Packets arrive at the game's pace while Tick runs at the host's pace, and the
 * interpolators, stamped with one shared stopwatch, bridge the two. Connect zeroes that stopwatch
 * and starts listening, the client's events drive start, data and stop, and a dropped connection
 * clears all derived history.
 */
#region

using System.Diagnostics;
using System.Net;
using ValteNo.CommonModule;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;

#endregion

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSourceDiRT3 : GameSourceBase
{
    private static GameSourceDiRT3? _default;
    private readonly AutoUdpClient _autoUdpClient = new ();
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    /// <summary>
    /// There is one interpolator per channel, and the indexes in the data handler and in Tick must
    /// match: 0 is pitch and 8 is heave.
    /// </summary>
    private readonly Interpolator[] _interpolators = [new Interpolator(), new Interpolator(), new Interpolator(), new Interpolator(), new Interpolator(), new Interpolator(), new Interpolator(), new Interpolator(), new Interpolator()];
    private readonly DiRT3Calculator _diRt3Calculator = new ();

    public static GameSourceDiRT3 Default => _default ??= new ();
    public override string ProcessName { get; } = "dirt3_game";
    public override string LicenseKey { get; } = "Game Source(DiRT 3)";
    public override string UserManual { get; } = "User Manual(DiRT 3 Settings).html";

    public GameSourceDiRT3() : base(DiRT3Settings.Default)
    {
        Name = "DiRT 3";

        _autoUdpClient.TimeoutInMilliseconds = 20000;
        _autoUdpClient.LocalIp = IPAddress.Parse("127.0.0.1");
        _autoUdpClient.LocalPort = 20777;
        _autoUdpClient.Connected += _autoUdpClient_Connected;
        _autoUdpClient.Disconnected += _autoUdpClient_Disconnected;
        _autoUdpClient.DataReceived += _autoUdpClient_DataReceived;
    }

    public override void NavigatedTo()
    {
    }

    public override void NavigatedFrom()
    {
    }

    public override bool IsConnecting => _autoUdpClient.IsConnecting;

    public override bool IsConnected => _autoUdpClient.IsConnected;

    public override void Connect()
    {
        Log.Information("GameSourceDiRT3 Connect started");
        // Restart zeroes the clock, so a new session's timestamps start near zero instead of
        // continuing from the old session.
        _stopwatch.Restart();
        IsWorking = true;
        _autoUdpClient.StartTryingConnect();
    }

    private void _autoUdpClient_Connected(object? sender, ReadOnlyMemory<byte> e)
    {
        RaiseConnected();
        RaiseStart();
    }

    public override void Disconnect()
    {
        IsWorking = false;
        _autoUdpClient.Disconnect();
        RaiseStop();
        RaiseDisconnected();

        // Once stopped, ElapsedMilliseconds stays fixed, so any later Tick keeps sampling the same
        // instant.
        _stopwatch.Stop();
    }

    private void _autoUdpClient_Disconnected(object? sender, EventArgs e)
    {
        RaiseStop();
        RaiseDisconnected();
        // Clearing the calculator and every interpolator keeps a later session from differencing
        // against, or blending with, samples from this one.
        _diRt3Calculator.Reset();
        foreach (var interpolator in _interpolators)
        {
            interpolator.Reset();
        }
    }

    private void _autoUdpClient_DataReceived(object? sender, ReceivedInfo e)
    {
        // A packet of any length other than 152 bytes, the size of DiRT3TelemetryData, is dropped
        // without updating anything.
        if (e.Data.Length != 152)
        {
            return;
        }

        var data = _diRt3Calculator.CalculatePose(e.Data.Span);
        
        Pitch = data.Pitch;
        Roll = data.Roll;
        Yaw = data.Yaw;
        PitchRate = data.PitchRate;
        RollRate = data.RollRate;
        YawRate = data.YawRate;
        AccSway = data.AccSway;
        AccSurge = data.AccSurge;
        AccHeave = data.AccHeave;

        // Interpolators are stamped with the host stopwatch rather than the game time inside the
        // packet, so they share a time base with Tick.
        var time = _stopwatch.ElapsedMilliseconds;
        _interpolators[0].AddData(Pitch, time);
        _interpolators[1].AddData(Roll, time);
        _interpolators[2].AddData(Yaw, time);
        _interpolators[3].AddData(PitchRate, time);
        _interpolators[4].AddData(RollRate, time);
        _interpolators[5].AddData(YawRate, time);
        _interpolators[6].AddData(AccSway, time);
        _interpolators[7].AddData(AccSurge, time);
        _interpolators[8].AddData(AccHeave, time);
        
        RaiseDataReceived();
    }

    public override GameSettings NewDefaultGameSettings()
    {
        return new DiRT3Settings();
    }

    /// <summary>
    /// Tick samples 10 ms behind now. If the newest packet was stamped less than 10 ms ago, the
    /// sample time falls before it, for example now 1000 gives 990 while the last stamp is 995. The
    /// results are cast to float before they are stored.
    /// </summary>
    public override void Tick()
    {
        var time = _stopwatch.ElapsedMilliseconds - 10;
        Pitch2 = (float)_interpolators[0].Tick(time);
        Roll2 = (float)_interpolators[1].Tick(time);
        Yaw2 = (float)_interpolators[2].Tick(time);
        PitchRate2 = (float)_interpolators[3].Tick(time);
        RollRate2 = (float)_interpolators[4].Tick(time);
        YawRate2 = (float)_interpolators[5].Tick(time);
        AccSway2 = (float)_interpolators[6].Tick(time);
        AccSurge2 = (float)_interpolators[7].Tick(time);
        AccHeave2 = (float)_interpolators[8].Tick(time);
        RaiseSendData();
    }

    public override void Dispose()
    {
        _autoUdpClient.Dispose();
    }
}
