/*
 * Receives motion data for one game over a local UDP client. Each 52-byte datagram is decoded into
 * a DGPDStruct and its nine values are published directly. Each value is also fed to its own
 * InterpolatorF, stamped with stopwatch time. Tick then samples every interpolator 30 ms behind
 * the current time to fill the second set of values and raises SendData. The UDP client's
 * connection events map to Connected plus Start, and to Stop plus Disconnected.
 */
using System;
using System.Diagnostics;
using System.Net;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public sealed class GameSourceGTAV : GameSourceBase
{
    private static GameSourceGTAV _default = null;
    public static GameSourceGTAV Default
    {
        get
        {
            return _default ?? (_default = new GameSourceGTAV());
        }
    }

    /// <summary>
    /// Matched case-insensitively against running process names when this source is among those
    /// passed to GameSourceAuto.Initialize.
    /// </summary>
    public override string ProcessName { get; } = "GTA5";
    public override string LicenseKey { get; } = "Game Source(GTA V)";

    readonly AutoUdpClient _autoUdpClient = new();

    /// <summary>
    /// One interpolator per motion value. Indices 0 to 8 follow the same order in the receive
    /// handler and in Tick.
    /// </summary>
    readonly InterpolatorF[] _interpolators = [
        new (),new (),new (),new (),new (),new (),new (),new(),new ()
    ];
    private GameSourceGTAV() : base(GTAVSettings.Default)
    {
        Name = "GTA V";
        // Listens on the loopback address at port 10080 with a 20000 ms timeout setting.
        _autoUdpClient.TimeoutInMilliseconds = 20000;
        _autoUdpClient.LocalIp = IPAddress.Parse("127.0.0.1");
        _autoUdpClient.LocalPort = 10080;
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

    /// <summary>
    /// Connection state comes only from the UDP client, not from base-class flags.
    /// </summary>
    public override bool IsConnecting
    {
        get
        {
            return _autoUdpClient.IsConnecting;
        }
    }

    public override bool IsConnected
    {
        get
        {
            return _autoUdpClient.IsConnected;
        }
    }

    public override void Connect()
    {
        Serilog.Log.Information("GameSourceGTAV Connect started");
        IsWorking = true;
        // Start resumes the stopwatch without resetting it, so timestamps keep increasing across
        // reconnects.
        _stopwatch.Start();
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
    }

    /// <summary>
    /// Pausing the stopwatch and resetting the interpolators means old samples are not blended into
    /// the next session.
    /// </summary>
    private void _autoUdpClient_Disconnected(object? sender, EventArgs e)
    {
        _stopwatch.Stop();
        RaiseStop();
        RaiseDisconnected();
        foreach (var interpolator in _interpolators)
        {
            interpolator.Reset();
        }
    }

    readonly Stopwatch _stopwatch = new();
    private void _autoUdpClient_DataReceived(object? sender, ReceivedInfo e)
    {
        // Datagrams of any other length are silently dropped.
        if (e.Data.Length != 52) { return; }
        var structure = StructExt.BytesToStructV2<DGPDStruct>(e.Data);
        Pitch = structure.Pitch;
        Roll = structure.Roll;
        Yaw = structure.Yaw;
        PitchRate = structure.AnglesRatePitch;
        RollRate = structure.AnglesRateRoll;
        YawRate = structure.AnglesRateYaw;
        AccSway = structure.AccSway;
        AccSurge = structure.AccSurge;
        AccHeave = structure.AccHeave;
        var elapsed = _stopwatch.ElapsedMilliseconds;
        _interpolators[0].AddData(structure.Pitch, elapsed);
        _interpolators[1].AddData(structure.Roll, elapsed);
        _interpolators[2].AddData(structure.Yaw, elapsed);
        _interpolators[3].AddData(structure.AnglesRatePitch, elapsed);
        _interpolators[4].AddData(structure.AnglesRateRoll, elapsed);
        _interpolators[5].AddData(structure.AnglesRateYaw, elapsed);
        _interpolators[6].AddData(structure.AccSway, elapsed);
        _interpolators[7].AddData(structure.AccSurge, elapsed);
        _interpolators[8].AddData(structure.AccHeave, elapsed);
        RaiseDataReceived();
    }

    public override GameSettings NewDefaultGameSettings()
    {
        return new GTAVSettings();
    }

public override void Tick()
    {
        // Samples 30 ms behind the latest reading; at 1000 ms elapsed, every interpolator is read
        // at 970 ms.
        var currentTime = _stopwatch.ElapsedMilliseconds - 30;
        Pitch2 = _interpolators[0].Tick(currentTime);
        Roll2 = _interpolators[1].Tick(currentTime);
        Yaw2 = _interpolators[2].Tick(currentTime);
        PitchRate2 = _interpolators[3].Tick(currentTime);
        RollRate2 = _interpolators[4].Tick(currentTime);
        YawRate2 = _interpolators[5].Tick(currentTime);
        AccSway2 = _interpolators[6].Tick(currentTime);
        AccSurge2 = _interpolators[7].Tick(currentTime);
        AccHeave2 = _interpolators[8].Tick(currentTime);
        RaiseSendData();
    }

    /// <summary>
    /// Disposes only the UDP client.
    /// </summary>
    public override void Dispose()
    {
        _autoUdpClient.Dispose();
    }
}
