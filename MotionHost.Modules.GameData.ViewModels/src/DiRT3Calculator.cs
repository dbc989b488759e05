/*
 * Turns one DiRT 3 telemetry packet into a motion pose. The raw bytes are read as a fixed layout
 * of 38 floats, and the orientation angles come from the car's forward and left direction vectors.
 * World velocity is rotated into the car's own axes. Angular rates and accelerations are derived
 * from how those values change between calls, so each instance keeps per-axis history and expects
 * packets in arrival order from one stream; Reset clears that history before a new stream.
 */
#region

using System.Numerics;
using ValteNo.CommonModule;
using static ValteNo.CommonModule.GameDataConverter;

#endregion

namespace MotionHost.Modules.GameData.ViewModels;

public class DiRT3Calculator
{
    private readonly YawRateCalculator _yawRateCalculator = new ();
    /// <summary>
    /// Pitch and roll reach these calculators in the -180..180 range, which is the range each one
    /// is told to expect.
    /// </summary>
    private readonly AngularRateCalculator _pitchRateCalculator = new (AngularRateCalculator.AngleRange.Negative180To180, 10);
    private readonly AngularRateCalculator _rollRateCalculator = new (AngularRateCalculator.AngleRange.Negative180To180, 10);
    /// <summary>
    /// There is one calculator per output axis, each with its own history, so each must always get
    /// the same channel: CalculatePose feeds sway to X, surge to Y and heave to Z.
    /// </summary>
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorX = new (100);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorY = new (100);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorZ = new (100);

    /// <summary>
    /// Rates and accelerations in the result depend on every earlier call since the last Reset, not
    /// just on this span.
    /// </summary>
    public DataToHost CalculatePose(ReadOnlySpan<byte> e)
    {
        DataToHost data = default;
        var receivedData = e.BytesToStructV2<DiRT3TelemetryData>();
        data.Time = receivedData.m_time;
        // Pitch and roll are sign-flipped before storage, and the rate calculators below get these
        // flipped values, so rates share the published sign.
        data.Pitch = -CalculatePitch(receivedData.ObjectToWorldForwardDirectionNormalizedX,
            receivedData.ObjectToWorldForwardDirectionNormalizedY, receivedData.ObjectToWorldForwardDirectionNormalizedZ);
        data.Roll = -CalculateRoll(receivedData.ObjectToWorldLeftDirectionNormalizedX,
            receivedData.ObjectToWorldLeftDirectionNormalizedY, receivedData.ObjectToWorldLeftDirectionNormalizedZ);
        // Yaw uses only the X and Z parts of the forward vector, the horizontal plane in this Y-up
        // frame; the Y part affects only pitch.
        data.Yaw = CalculateYaw(receivedData.ObjectToWorldForwardDirectionNormalizedX,
            receivedData.ObjectToWorldForwardDirectionNormalizedZ);
        var unTransVelocity = new Vector3(receivedData.VelocityX, receivedData.VelocityY, receivedData.VelocityZ);
        // The forward and left vectors act as the car's X and Y axes for the velocity transform.
        var axisX = new Vector3(receivedData.ObjectToWorldForwardDirectionNormalizedX,
            receivedData.ObjectToWorldForwardDirectionNormalizedY, receivedData.ObjectToWorldForwardDirectionNormalizedZ);
        var axisY = new Vector3(receivedData.ObjectToWorldLeftDirectionNormalizedX,
            receivedData.ObjectToWorldLeftDirectionNormalizedY, receivedData.ObjectToWorldLeftDirectionNormalizedZ);
        var transVelocity = TransformToVehicleCoordinates_YUpWithLeftVector(unTransVelocity, axisX, axisY);
        // Vehicle-frame Y (left) is reported as sway, X (forward) as surge and Z as heave.
        data.VelocitySway = transVelocity.Y;
        data.VelocitySurge = transVelocity.X;
        data.VelocityHeave = transVelocity.Z;

        // Rates use the packet's own timestamp m_time as their time base, not the host clock.
        data.PitchRate = (float)_pitchRateCalculator.CalculateAngularRate(data.Pitch, data.Time);
        data.RollRate = (float)_rollRateCalculator.CalculateAngularRate(data.Roll, data.Time);
        data.YawRate = _yawRateCalculator.CalculateYawRate(data.Yaw, data.Time);

        // Accelerations come from successive vehicle-frame velocities; the packet's GForce fields
        // are not used.
        data.AccSway = (float)_accelerationCalculatorX.CalculateAcceleration(data.Time, data.VelocitySway);
        data.AccSurge = (float)_accelerationCalculatorY.CalculateAcceleration(data.Time, data.VelocitySurge);
        data.AccHeave = (float)_accelerationCalculatorZ.CalculateAcceleration(data.Time, data.VelocityHeave);

        return data;
    }

    /// <summary>
    /// Call this between sessions so the first packets of a new stream are not differenced against
    /// values left over from the old one.
    /// </summary>
    public void Reset()
    {
        _yawRateCalculator.Reset();
        _pitchRateCalculator.Reset();
        _rollRateCalculator.Reset();
        _accelerationCalculatorX.Reset();
        _accelerationCalculatorY.Reset();
        _accelerationCalculatorZ.Reset();
    }

    /// <summary>
    /// Field order and count define the packet layout: 38 four-byte floats make 152 bytes, the
    /// length GameSourceDiRT3 checks before decoding. Adding, removing or reordering fields breaks
    /// decoding, and even counts such as Gear and CurrentLap are read as floats.
    /// </summary>
    private struct DiRT3TelemetryData
    {
        public float m_time;
        public float CurrentLapTime;
        public float DistanceDrivenOnCurrentLap;
        public float DistanceDrivenNormalized;
        public float WorldPositionX;
        public float WorldPositionY;
        public float WorldPositionZ;
        public float Speed;
        public float VelocityX;
        public float VelocityY;
        public float VelocityZ;
        public float ObjectToWorldLeftDirectionNormalizedX;
        public float ObjectToWorldLeftDirectionNormalizedY;
        public float ObjectToWorldLeftDirectionNormalizedZ;
        public float ObjectToWorldForwardDirectionNormalizedX;
        public float ObjectToWorldForwardDirectionNormalizedY;
        public float ObjectToWorldForwardDirectionNormalizedZ;
        public float RearLeftSuspensionPosition;
        public float RearRightSuspensionPosition;
        public float FrontLeftSuspensionPosition;
        public float FrontRightSuspensionPosition;
        public float RearLeftSuspensionSpeed;
        public float RearRightSuspensionSpeed;
        public float FrontLeftSuspensionSpeed;
        public float FrontRightSuspensionSpeed;
        public float RearLeftWheelSpeed;
        public float RearRightWheelSpeed;
        public float FrontLeftWheelSpeed;
        public float FrontRightWheelSpeed;
        public float AccelerationInput;
        public float SteeringInput;
        public float BrakeInput;
        public float HandbrakeInput;
        public float Gear;
        public float GForceLateral;
        public float GForceLongitudinal;
        public float CurrentLap;
        public float EngineRPM;
    }
}
