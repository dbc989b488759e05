using System.Diagnostics;
using MotionHost.MFS;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Microsoft Flight Simulator through its SimConnect link (MotionHost.MFS.Connector): the
/// connector's frames, already in degrees and host axes, fill the raw values, and Tick reads them
/// back through per-channel interpolators 30 ms behind the stopwatch.
/// </summary>
public sealed class GameSourceMFS : GameSourceBase
{
    private static GameSourceMFS? _default;
    public static GameSourceMFS Default => _default ??= new GameSourceMFS();

    /// <summary>
    /// Not in the tree, so GameSourceAuto never picks this source.
    /// </summary>
    public override string ProcessName { get; } = "";
    public override string LicenseKey { get; } = "Game Source(Microsoft Flight Simulator)";

    private readonly Connector _connector = new();
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Index order as in the other sources: pitch, roll, yaw, the three rates, sway, surge, heave.
    /// </summary>
    private readonly InterpolatorF[] _interpolators = [new(), new(), new(), new(), new(), new(), new(), new(), new()];

    private GameSourceMFS() : base(MFSSettings.Default)
    {
        Name = "Microsoft Flight Simulator";
        _connector.Connected += Connector_Connected;
        _connector.Disconnected += Connector_Disconnected;
        _connector.DataReceived += Connector_DataReceived;
    }

    public override void NavigatedTo()
    {
    }

    public override void NavigatedFrom()
    {
    }

    public override bool IsConnecting => _connector.IsConnecting;

    public override bool IsConnected => _connector.IsConnected;

    public override void Connect()
    {
        Log.Information("GameSourceMFS Connect started");
        IsWorking = true;
        _stopwatch.Start();
        _connector.ConnectAsync().Forget();
    }

    private void Connector_Connected(object? sender, EventArgs e)
    {
        RaiseConnected();
        RaiseStart();
    }

    public override void Disconnect()
    {
        IsWorking = false;
        _connector.Disconnect();
        RaiseStop();
        RaiseDisconnected();
    }

    private void Connector_Disconnected(object? sender, EventArgs e)
    {
        RaiseStop();
        RaiseDisconnected();
        foreach (var interpolator in _interpolators)
        {
            interpolator.Reset();
        }
        // The connector gives up after three silent seconds; while still wanted, it waits for the
        // simulator again, as the UDP sources do.
        if (IsWorking)
        {
            _connector.ConnectAsync().Forget();
        }
    }

    private void Connector_DataReceived(object? sender, ReceivedGameData e)
    {
        Pitch = e.Pitch;
        Roll = e.Roll;
        Yaw = e.Yaw;
        PitchRate = e.PitchRate;
        RollRate = e.RollRate;
        YawRate = e.YawRate;
        AccSway = e.AccSway;
        AccSurge = e.AccSurge;
        AccHeave = e.AccHeave;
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
        return new MFSSettings();
    }

    public override void Tick()
    {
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
        _connector.Dispose();
    }
}
