using System.Diagnostics;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// A flight simulator through its SimConnect link: the connector's frames, already in degrees and
/// host axes, fill the raw values, and Tick reads them back through per-channel interpolators 30 ms
/// behind the stopwatch. Each simulator's connector is its own type, so a source hands its
/// connector's calls and events to this class.
/// </summary>
public abstract class GameSourceSimConnect : GameSourceBase
{
    /// <summary>
    /// Not in the tree, so GameSourceAuto never picks this source.
    /// </summary>
    public override string ProcessName { get; } = "";

    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Index order as in the other sources: pitch, roll, yaw, the three rates, sway, surge, heave.
    /// </summary>
    private readonly InterpolatorF[] _interpolators = [new(), new(), new(), new(), new(), new(), new(), new(), new()];

    protected GameSourceSimConnect(GameSettings gameSettings) : base(gameSettings)
    {
    }

    protected abstract Task ConnectorConnectAsync();

    protected abstract void ConnectorDisconnect();

    public override void NavigatedTo()
    {
    }

    public override void NavigatedFrom()
    {
    }

    public override void Connect()
    {
        Log.Information(GetType().Name + " Connect started");
        IsWorking = true;
        _stopwatch.Start();
        ConnectorConnectAsync().Forget();
    }

    protected void Connector_Connected(object? sender, EventArgs e)
    {
        RaiseConnected();
        RaiseStart();
    }

    public override void Disconnect()
    {
        IsWorking = false;
        ConnectorDisconnect();
        RaiseStop();
        RaiseDisconnected();
    }

    protected void Connector_Disconnected(object? sender, EventArgs e)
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
            ConnectorConnectAsync().Forget();
        }
    }

    /// <summary>One frame of the connector, in the order of its ReceivedGameData.</summary>
    protected void OnFrame(float pitch, float roll, float yaw, float pitchRate, float rollRate, float yawRate,
        float accSway, float accSurge, float accHeave)
    {
        Pitch = pitch;
        Roll = roll;
        Yaw = yaw;
        PitchRate = pitchRate;
        RollRate = rollRate;
        YawRate = yawRate;
        AccSway = accSway;
        AccSurge = accSurge;
        AccHeave = accHeave;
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
}
