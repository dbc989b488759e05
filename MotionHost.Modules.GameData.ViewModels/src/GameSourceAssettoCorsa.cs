/*
 * Adapts the shared-memory reader into a game source. Connecting arms the reader. Each physics
 * update copies orientation and angular rates and derives sway, surge and heave acceleration from
 * the local velocity. Tick copies the latest values into the outgoing fields before sending.
 * Memory status changes are mapped to the base class's connected, start, stop and disconnected
 * notifications.
 */
using System;
using System.Diagnostics;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Serilog;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public class GameSourceAssettoCorsa : GameSourceBase
{
    private static GameSourceAssettoCorsa _default;

    /// <summary>
    /// Created on first access and shared afterwards.
    /// </summary>
    public static GameSourceAssettoCorsa Default => _default ??= new GameSourceAssettoCorsa();

    public override string ProcessName => "AC2-Win64-Shipping";

    public override string LicenseKey => "Game Source(Assetto Corsa)";

    /// <summary>
    /// Started by Connect and stopped, not reset, by Disconnect, so timestamps keep growing across
    /// reconnects; it supplies milliseconds to the acceleration calculators.
    /// </summary>
    private readonly Stopwatch _stopwatch = new Stopwatch();

    private readonly AssettoCorsa _ac = new AssettoCorsa();
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorX = new MultiFrameAccelerationCalculator(100);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorY = new MultiFrameAccelerationCalculator(100);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorZ = new MultiFrameAccelerationCalculator(100);

    public GameSourceAssettoCorsa() : base(new AssettoCorsaSettings())
    {
        Name = "Assetto Corsa";
        _ac.PhysicsUpdated += AC_PhysicsUpdated;
        _ac.MemoryStatusChanged += AC_MemoryStatusChanged;
    }

    public override void NavigatedTo()
    {
    }

    public override void NavigatedFrom()
    {
    }

    /// <summary>
    /// CONNECTING only refreshes the two properties. DISCONNECTED also clears the calculators, so
    /// the next session does not derive acceleration from old velocities.
    /// </summary>
    private void AC_MemoryStatusChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsConnected));
        if (_ac.MemoryStatus == AC_MEMORY_STATUS.CONNECTED)
        {
            RaiseConnected();
            RaiseStart();
        }
        else if (_ac.MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED)
        {
            RaiseStop();
            RaiseDisconnected();
            _accelerationCalculatorX.Reset();
            _accelerationCalculatorY.Reset();
            _accelerationCalculatorZ.Reset();
        }
    }

    public override bool IsConnecting => _ac.IsConnecting;

    public override bool IsConnected => _ac.IsConnected;

    public override void Connect()
    {
        _stopwatch.Start();
        Log.Information("GameSourceAssettoCorsa Connect started");
        IsWorking = true;
        _ac.Start();
    }

    public override void Disconnect()
    {
        _stopwatch.Stop();
        IsWorking = false;
        // Stop sets DISCONNECTED, which runs AC_MemoryStatusChanged if the status actually
        // changed; the raises below also cover the case where it was already DISCONNECTED.
        _ac.Stop();
        RaiseStop();
        RaiseDisconnected();
    }

    /// <summary>
    /// Runs on the physics timer thread, every 10 ms by default. Indexes 0, 1 and 2 of the angular
    /// velocity go to pitch, roll and yaw rate; indexes 0, 1 and 2 of the local velocity go to
    /// sway, surge and heave.
    /// </summary>
    private void AC_PhysicsUpdated(object sender, Physics e)
    {
        Pitch = e.Pitch;
        Roll = e.Roll;
        Yaw = e.Heading;
        PitchRate = e.LocalAngularVelocity[0];
        RollRate = e.LocalAngularVelocity[1];
        YawRate = e.LocalAngularVelocity[2];

        long timeNow = _stopwatch.ElapsedMilliseconds;
        AccSway = (float)_accelerationCalculatorX.CalculateAcceleration(timeNow, e.LocalVelocity[0]);
        AccSurge = (float)_accelerationCalculatorY.CalculateAcceleration(timeNow, e.LocalVelocity[1]);
        AccHeave = (float)_accelerationCalculatorZ.CalculateAcceleration(timeNow, e.LocalVelocity[2]);
        RaiseDataReceived();
    }

    public override GameSettings NewDefaultGameSettings()
    {
        return new AssettoCorsaSettings();
    }

    /// <summary>
    /// Sends the newest values as they are, with no interpolation between physics updates.
    /// </summary>
    public override void Tick()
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
        RaiseSendData();
    }

    public override void Dispose()
    {
        _ac.Dispose();
    }
}
