/*
 * Receives Condor 3 telemetry as text over UDP and parses each packet with Condor3Calculator into
 * orientation, rates and accelerations, which it publishes through the base game-source fields.
 * Tick copies those values to the outgoing fields, either directly or, when interpolation is on,
 * sampled from per-channel interpolators at a fixed delay behind the stopwatch. Connection events
 * from the UDP client drive the base class's connected, start, stop and disconnected notifications
 * and reset the derived-value state.
 */
using System;
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using MotionHost.ValteNo.CommonModule;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSourceCondor3 : GameSourceBase
{
    private static GameSourceCondor3 _default;

    public static GameSourceCondor3 Default => _default ??= new GameSourceCondor3();

    public override string ProcessName { get; } = @"Condor";
    public override string LicenseKey { get; } = @"Game Source(Condor 3)";
    readonly AutoUdpClient _autoUdpClient = new AutoUdpClient();
    readonly bool _useInterpolators;
    /// <summary>
    /// One interpolator per channel, in the order pitch, roll, yaw, pitch rate, roll rate, yaw
    /// rate, sway, surge, heave; AddData and Tick must use the same indexes.
    /// </summary>
    readonly InterpolatorF[] _interpolators =
    [
        new InterpolatorF(),new InterpolatorF(),new InterpolatorF(),
        new InterpolatorF(),new InterpolatorF(),new InterpolatorF(),
        new InterpolatorF(),new InterpolatorF(),new InterpolatorF()
    ];
    readonly Condor3Calculator _condor3Calculator = new Condor3Calculator();
    private readonly AccelerationCalculator _accCSway = new AccelerationCalculator();
    private readonly AccelerationCalculator _accCSurge = new AccelerationCalculator();
    private readonly AccelerationCalculator _accCHeave = new AccelerationCalculator();

    /// <summary>
    /// Gives the interpolators their timestamps in milliseconds; it is started by Connect and
    /// stopped, not reset, when the client reports a disconnect.
    /// </summary>
    private readonly Stopwatch _stopwatch = new Stopwatch();


    public override string UserManual { get; } = "User Manual(Condor 3 Settings).html";

    public GameSourceCondor3() : base(Condor3Settings.Default)
    {
        Name = @"Condor 3";
        _autoUdpClient.TimeoutInMilliseconds = 20000; //20 SECOND TIMEOUT
        _autoUdpClient.LocalIp = IPAddress.Parse(@"127.0.0.1");
        _autoUdpClient.LocalPort = 55278;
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
        Log.Information(@"GameSourceCondor3 Connect started");
        IsWorking = true;
        _stopwatch.Start();
        _autoUdpClient.StartTryingConnect();
    }

    /// <summary>
    /// Resets the three acceleration calculators before announcing the connection.
    /// </summary>
    private void _autoUdpClient_Connected(object sender, ReadOnlyMemory<byte> e)
    {
        _accCSway.Reset();
        _accCSurge.Reset();
        _accCHeave.Reset();
        RaiseConnected();
        RaiseStart();
    }

    public override void Disconnect()
    {
        // Raises stop and disconnected directly; the interpolators and the parser are reset only
        // in the Disconnected handler.
        IsWorking = false;
        _autoUdpClient.Disconnect();
        RaiseStop();
        RaiseDisconnected();
    }

    void _autoUdpClient_Disconnected(object sender, EventArgs e)
    {
        // Clears the interpolators and the parser's rate and acceleration history, so values from
        // the old session are not mixed into the next one.
        _stopwatch.Stop();
        RaiseStop();
        RaiseDisconnected();
        foreach (var interpolatorF in _interpolators)
        {
            interpolatorF.Reset();
        }

        _condor3Calculator.Reset();
    }

    void _autoUdpClient_DataReceived(object sender, ReceivedInfo e)
    {
        // Each datagram is parsed in full. The parsed values stay in the properties until the next
        // packet, so Tick repeats them when packets arrive more slowly than ticks.
        DataToHost dataSrc = _condor3Calculator.ParseQuaternion(e.Data.Span);
        Pitch = dataSrc.Pitch;
        Roll = dataSrc.Roll;
        Yaw = dataSrc.Yaw;
        PitchRate = dataSrc.PitchRate;
        RollRate = dataSrc.RollRate;
        YawRate = dataSrc.YawRate;
        AccSway = dataSrc.AccSway;
        AccSurge = dataSrc.AccSurge;
        AccHeave = dataSrc.AccHeave;
        if (_useInterpolators)
        {
            long timeMs = _stopwatch.ElapsedMilliseconds;
            _interpolators[0].AddData(Pitch, timeMs);
            _interpolators[1].AddData(Roll, timeMs);
            _interpolators[2].AddData(Yaw, timeMs);
            _interpolators[3].AddData(PitchRate, timeMs);
            _interpolators[4].AddData(RollRate, timeMs);
            _interpolators[5].AddData(YawRate, timeMs);
            _interpolators[6].AddData(AccSway, timeMs);
            _interpolators[7].AddData(AccSurge, timeMs);
            _interpolators[8].AddData(AccHeave, timeMs);
        }

        RaiseDataReceived();
    }

    public override GameSettings NewDefaultGameSettings()
    {
        return new Condor3Settings();
    }

    public override void Tick()
    {
        if (_useInterpolators)
        {
            // Samples 100 ms behind the stopwatch: at 5000 ms the interpolators are asked for
            // 4900, which is at or before the newest sample as long as packets arrive at least
            // every 100 ms.
            double time = _stopwatch.ElapsedMilliseconds - 100.0;
            Pitch2 = _interpolators[0].Tick(time);
            Roll2 = _interpolators[1].Tick(time);
            Yaw2 = _interpolators[2].Tick(time);
            PitchRate2 = _interpolators[3].Tick(time);
            RollRate2 = _interpolators[4].Tick(time);
            YawRate2 = _interpolators[5].Tick(time);
            AccSway2 = _interpolators[6].Tick(time);
            AccSurge2 = _interpolators[7].Tick(time);
            AccHeave2 = _interpolators[8].Tick(time);
        }
        else
        {
            Pitch2 = Pitch;
            Roll2 = Roll;
            Yaw2 = Yaw;
            PitchRate2 = PitchRate;
            RollRate2 = RollRate;
            YawRate2 = YawRate;
            AccSway2 = AccSway;
            AccSurge2 = AccSurge;
            AccHeave2 = AccHeave;
        }

        RaiseSendData();
    }

    public override void Dispose()
    {
        _autoUdpClient.Dispose();
    }
}
