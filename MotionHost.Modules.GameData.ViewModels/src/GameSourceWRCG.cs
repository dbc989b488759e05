using System.Diagnostics;
using System.Net;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSourceWRCG : GameSourceBase
{
    private static GameSourceWRCG? _default;
    private readonly AutoUdpClient _autoUdpClient = new();
    /// <summary>
    /// One interpolator per channel: 0 pitch, 1 roll, 2 yaw, 3 to 5 the matching rates, 6 sway, 7
    /// surge, 8 heave. DataReceived and Tick must use the same indices.
    /// </summary>
    private readonly InterpolatorF[] _interpolators =
    [
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF(),
        new InterpolatorF()
    ];

    private readonly WRCGPoseCalculator _wrcgPoseCalculator = new();

    /// <summary>
    /// Shared clock for interpolator timestamps and Tick's sampling time. Connect calls Start, not
    /// Restart, so after a disconnect the clock resumes from its stopped value instead of zero.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();

    public GameSourceWRCG() :
        base(WRCGSettings.Default)
    {
        Name = "WRC Generations";
        _autoUdpClient.TimeoutInMilliseconds = 20 * 1000;
        _autoUdpClient.LocalIp = IPAddress.Parse("127.0.0.1");
        _autoUdpClient.LocalPort = 20777;

        _autoUdpClient.Connected += _autoUdpClient_Connected;
        _autoUdpClient.Disconnected += _autoUdpClient_Disconnected;
        _autoUdpClient.DataReceived += AutoUdpClient_DataReceived;
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public static GameSourceWRCG Default => _default ??= new GameSourceWRCG();

    public override string ProcessName { get; } = "WRCG";
    public override string LicenseKey { get; } = "Game Source(WRC Generations)";

    public override string UserManual { get; } = "User Manual(WRC Generations Settings)-en.html";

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
        Log.Information("GameSourceWRCG Connect started");
        IsWorking = true;
        _stopwatch.Start();
        _autoUdpClient.StartTryingConnect();
    }

    private void _autoUdpClient_Connected(object? sender, ReadOnlyMemory<byte> e)
    {
        RaiseConnected();
        RaiseStart();
    }

    /// <summary>
    /// User-initiated stop raises Stop and Disconnected directly. Stopping the stopwatch and
    /// resetting the pose calculator happen only in the client's own Disconnected handler.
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
        _stopwatch.Stop();
        RaiseStop();
        RaiseDisconnected();
        _wrcgPoseCalculator.Reset();
    }

    private void AutoUdpClient_DataReceived(object? sender, ReceivedInfo e)
    {
        // Only 280-byte packets are parsed, which is 70 four-byte floats and matches the
        // TelemetryData layout in WRCGPoseCalculator; any other size is dropped without notice.
        if (e.Data.Length != 280)
        {
            return;
        }

        DataToHost poseData = _wrcgPoseCalculator.CalculatePose(e.Data.Span);

        Pitch = poseData.Pitch;
        Roll = poseData.Roll;
        Yaw = poseData.Yaw;

        PitchRate = poseData.PitchRate;
        RollRate = poseData.RollRate;
        YawRate = poseData.YawRate;

        AccSway = poseData.AccSway;
        AccSurge = poseData.AccSurge;
        AccHeave = poseData.AccHeave;

        // All nine channels of one packet share this timestamp, in milliseconds of stopwatch
        // running time.
        long time = _stopwatch.ElapsedMilliseconds;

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
        return new WRCGSettings();
    }

    public override void Tick()
    {
        // Samples 30 ms behind the clock that AddData timestamps come from, so each interpolator
        // is queried at a moment older than its newest sample.
        double time = _stopwatch.ElapsedMilliseconds - 30;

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
