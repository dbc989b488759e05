/*
 * Reads X-Plane telemetry with two UDP clients. XPlaneRequester sends dataref subscription
 * requests to X-Plane, and once its socket opens, the receiver binds to the same local address and
 * port to collect the replies. Connect restarts the stopwatch and starts the requester. The
 * requester's Opened event then starts the receiver, whose Connected and Disconnected events set
 * the connection flags and raise the base events. Each 125-byte reply is decoded by
 * XPlanePoseCalculator, stored in the GameSourceBase properties and fed with a stopwatch timestamp
 * into nine interpolators, which Tick samples 100 ms late to fill the "2" properties.
 */
using System.Diagnostics;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public sealed class GameSourceXPlane : GameSourceBase
{
    private static GameSourceXPlane? _default;
    private readonly XPlaneRequester _xPlaneRequester = new();
    private readonly XPlanePoseCalculator _xPlanePoseCalculator = new();

    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    /// <summary>
    /// Index layout: 0 pitch, 1 roll, 2 yaw, 3 to 5 the matching rates, 6 sway, 7 surge, 8 heave.
    /// Receiver_DataReceived and Tick must agree on it even though they list the channels in a
    /// different order.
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

    private readonly AutoUdpClient _receiver = new() { Name = "GameSourceXPlane_receiver" };

    /// <summary>
    /// Private, so the only instance is the one created through Default.
    /// </summary>
    private GameSourceXPlane()
        : base(XPlaneSettings.Default)
    {
        Name = "X-Plane";
        _xPlaneRequester.Opened += XPlaneRequester_Opened;
        InitReceiver();
    }

    public static GameSourceXPlane Default => _default ??= new GameSourceXPlane();

    public override string ProcessName { get; } = "X-Plane";
    public override string LicenseKey { get; } = "Game Source(X-Plane)";

    public override void NavigatedTo()
    {
    }

    public override void NavigatedFrom()
    {
    }

    public override void Connect()
    {
        _stopwatch.Restart();
        IsWorking = true;
        IsConnecting = true; // 避免在执行connect函数时设置属性值反向操作外部设置
        _xPlaneRequester.Connect();
    }


    /// <summary>
    /// The receiver listens on the exact local endpoint the requests are sent from. The requester
    /// only raises Opened once that endpoint has an address, so LocalAddress is set here.
    /// </summary>
    private void XPlaneRequester_Opened(object? sender, EventArgs e)
    {
        _receiver.LocalIp = _xPlaneRequester.LocalAddress;
        _receiver.LocalPort = _xPlaneRequester.LocalPort;

        _receiver.StartTryingConnect();
    }

    /// <summary>
    /// The requester stops its timer and sends zero-rate unsubscribes before the receiver closes.
    /// The pose calculator is reset so the next session starts clean.
    /// </summary>
    public override void Disconnect()
    {
        IsConnecting = false; // 避免在执行disconnect函数时设置属性值反向操作外部设置
        IsWorking = false;
        _xPlaneRequester.Disconnect();
        _receiver.Disconnect();
        _xPlanePoseCalculator.Reset();
        _stopwatch.Stop();
    }

    private void InitReceiver()
    {
        _receiver.TimeoutInMilliseconds = 20 * 1000;
        _receiver.DataReceived += Receiver_DataReceived;
        _receiver.Connected += Receiver_Connected;
        _receiver.Disconnected += Receiver_Disconnected;
    }

    private void Receiver_Connected(object? sender, ReadOnlyMemory<byte> e)
    {
        IsConnected = true;
        IsConnecting = false;
        RaiseConnected();
        RaiseStart();
    }

    private void Receiver_Disconnected(object? sender, EventArgs e)
    {
        IsConnected = false;
        IsConnecting = false;
        RaiseStop();
        RaiseDisconnected();
    }

    private void Receiver_DataReceived(object? sender, ReceivedInfo e)
    {
        // A reply carrying all 15 subscribed refs is 5 header bytes plus 15 eight-byte records, 5
        // + 120 = 125 bytes; any other size is ignored.
        if (e.Data.Length != 125)
        {
            return;
        }
        
        // 收到数据后，停止发送，以免产生大量网络耗时。
        _xPlaneRequester.Stop();

        if (!IsWorking)
        {// 断开连接后也可能收到数据，直接跳过。
            return;
        }

        // CalculatePose throws when the header is not "RREF,". That happens before any property is
        // assigned, so a bad packet leaves the properties unchanged and DataReceived is not
        // raised.
        try
        {
            DataToHost data = _xPlanePoseCalculator.CalculatePose(e.Data.Span);

            Roll = data.Roll;
            Pitch = data.Pitch;
            Yaw = data.Yaw;

            RollRate = data.RollRate;
            PitchRate = data.PitchRate;
            YawRate = data.YawRate;

            AccSurge = data.AccSurge;
            AccSway = data.AccSway;
            AccHeave = data.AccHeave;

            // All nine channels of one reply share this timestamp, in milliseconds since Connect
            // restarted the stopwatch.
            var time = _stopwatch.ElapsedMilliseconds;

            _interpolators[1].AddData(Roll, time);
            _interpolators[0].AddData(Pitch, time);
            _interpolators[2].AddData(Yaw, time);

            _interpolators[4].AddData(RollRate, time);
            _interpolators[3].AddData(PitchRate, time);
            _interpolators[5].AddData(YawRate, time);

            _interpolators[7].AddData(AccSurge, time);
            _interpolators[6].AddData(AccSway, time);
            _interpolators[8].AddData(AccHeave, time);

            RaiseDataReceived();
        }
        catch (Exception)
        {
            IsConnected = true;
            IsConnecting = false;
        }
    }

    public override GameSettings NewDefaultGameSettings()
    {
        return new XPlaneSettings();
    }

    public override void Tick()
    {
        // Samples 100 ms behind the clock used for AddData timestamps, so each interpolator is
        // queried at a moment older than its newest sample.
        var time = _stopwatch.ElapsedMilliseconds - 100;

        Roll2 = _interpolators[1].Tick(time);
        Pitch2 = _interpolators[0].Tick(time);
        Yaw2 = _interpolators[2].Tick(time);

        RollRate2 = _interpolators[4].Tick(time);
        PitchRate2 = _interpolators[3].Tick(time);
        YawRate2 = _interpolators[5].Tick(time);

        AccSurge2 = _interpolators[7].Tick(time);
        AccSway2 = _interpolators[6].Tick(time);
        AccHeave2 = _interpolators[8].Tick(time);

        RaiseSendData();
    }

    public override void Dispose()
    {
        _xPlaneRequester.Dispose();
        _receiver.Dispose();
    }
}
