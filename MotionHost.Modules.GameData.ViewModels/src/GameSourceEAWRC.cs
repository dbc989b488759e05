/*
 * Receives EA SPORTS WRC telemetry over UDP on the loopback and accepts only 237-byte packets. It
 * converts them to pose values with EAWRCCalculator and publishes them raw and through nine
 * interpolators that Tick samples. Connect starts its stopwatch and a client-reported disconnect
 * stops it; because Start resumes rather than restarts, timestamps keep rising across sessions. On
 * that disconnect only the calculator is reset.
 */
#region

using System.Diagnostics;
using System.Net;
using ValteNo.CommonModule;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;

#endregion

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSourceEAWRC : GameSourceBase
{
    private static GameSourceEAWRC? _default;
    private readonly AutoUdpClient _autoUdpClient = new ();
    /// <summary>
    /// The channel order is shared with the data handler and Tick: 0 is pitch and 8 is heave.
    /// </summary>
    private readonly InterpolatorF[] _interpolators = [new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF()];
    private readonly EAWRCCalculator _eawrcCalculator = new ();
    /// <summary>
    /// The stopwatch is created stopped, so ElapsedMilliseconds stays 0 until Connect starts it.
    /// </summary>
    private readonly Stopwatch _stopwatch  = new ();
    
    public static GameSourceEAWRC Default => _default ??= new ();
    public override string ProcessName { get; } = "WRC";
    public override string LicenseKey { get; } = "Game Source(EA SPORTS WRC)";
    public override string UserManual { get; } = "User Manual(EA SPORTS WRC)-en.html";

    public GameSourceEAWRC() : base(EAWRCSettings.Default)
    {
        Name = "EA SPORTS WRC";

        _autoUdpClient.TimeoutInMilliseconds = 20000;
        _autoUdpClient.LocalIp = IPAddress.Parse("127.0.0.1");
        _autoUdpClient.LocalPort = 20777;
        _autoUdpClient.Connected += _autoUdpClient_Connected;
        _autoUdpClient.Disconnected += _autoUdpClient_Disconnected;
        _autoUdpClient.DataReceived += AutoUdpClient_DataReceived;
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
        Log.Information("GameSourceEAWRC Connect started");
        IsWorking = true;
        // Start resumes from the elapsed total and does nothing if the clock is already running.
        // If the clock stopped at 5000 ms, the next session's samples are stamped from 5000 ms
        // onward.
        _stopwatch.Start();
        _autoUdpClient.StartTryingConnect();
    }

    private void _autoUdpClient_Connected(object? sender, ReadOnlyMemory<byte> e)
    {
        RaiseConnected();
        RaiseStart();
    }

    /// <summary>
    /// Unlike the client's Disconnected handler, this path leaves the stopwatch running and the
    /// calculator untouched.
    /// </summary>
    public override void Disconnect()
    {
        IsWorking = false;
        _autoUdpClient.Disconnect();
        RaiseStop();
        RaiseDisconnected();
    }

    private void _autoUdpClient_Disconnected(object? sender, EventArgs e)
    {
        // Stopping freezes the time base; the interpolators keep their samples, which stay earlier
        // than anything stamped after Connect resumes the clock.
        _stopwatch.Stop();
        RaiseStop();
        RaiseDisconnected();
        _eawrcCalculator.Reset();
    }

    private void AutoUdpClient_DataReceived(object? sender, ReceivedInfo e)
    {
        // Packets of any length other than 237 bytes are ignored; this length is the only check
        // before EAWRCCalculator reads the span.
        if (e.Data.Length != 237)
        {
            return;
        }

        var data = _eawrcCalculator.CalculatePose(e.Data.Span);

        Pitch = data.Pitch;
        Roll = data.Roll;
        Yaw = data.Yaw;
        PitchRate = data.PitchRate;
        RollRate = data.RollRate;
        YawRate = data.YawRate;
        AccSway = data.AccSway;
        AccSurge = data.AccSurge;
        AccHeave = data.AccHeave;

        
        // Host stopwatch time, shared with Tick, stamps every channel of this packet with the same
        // value.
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
        return new EAWRCSettings();
    }

    public override void Tick()
    {
        // Tick samples 30 ms behind the stopwatch, a wider lag than the DiRT 3 source's 10 ms, so
        // the sample time stays before the newest stamp whenever packets come less than 30 ms
        // apart. The results are assigned without a cast.
        var time = _stopwatch.ElapsedMilliseconds - 30.0;
        Pitch2 = _interpolators[0].Tick(time);
        Roll2 = _interpolators[1].Tick(time);
        Yaw2 = _interpolators[2].Tick(time);
        PitchRate2 = _interpolators[3].Tick(time);
        RollRate2 = _interpolators[4].Tick(time);
        YawRate2 = _interpolators[5].Tick(time);
        AccSway2 = _interpolators[6].Tick(time);
        AccSurge2 = _interpolators[7].Tick(time);
        AccHeave2 = _interpolators[8].Tick(time);
        RaiseSendData();
    }

    public override void Dispose()
    {
        _autoUdpClient.Dispose();
    }
}
