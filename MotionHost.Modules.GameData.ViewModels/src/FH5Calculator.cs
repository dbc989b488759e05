using System.Runtime.InteropServices;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Converts one 324-byte Forza Horizon 5 Data Out packet into pose, rates, accelerations and the
/// race flag. It is static, so it keeps no history: the packet itself carries the angles, rates and
/// accelerations.
/// The packet's car axes are X right, Y up, Z forward; its angles and rates are radians about them
/// (X pitch, Y yaw, Z roll), taken as turning by the left-hand rule of those axes: positive is nose
/// down, left side down, turning right. Most of the other calculators give the host degrees and
/// deg/s with pitch positive nose down, roll positive left side down and yaw as 360 minus the
/// heading (0..360); the racing ones (DiRT 3, WRC) give m/s², the packet's own unit; surge is
/// positive forward (DiRT 3, Condor 3), heave up (DiRT 3, WRC, X-Plane), sway left (WRC, Condor 3).
/// So pitch and roll pass as they are, yaw and its rate are mirrored, and sway is the X
/// acceleration negated.
/// </summary>
public static class FH5Calculator
{
    private const float RadToDeg = 180f / float.Pi;

    /// <summary>
    /// The packet's first 68 bytes, in order; the rest is not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TelemetryData
    {
        /// <summary>
        /// Non-zero while a race is on.
        /// </summary>
        public int IsRaceOn;
        public uint TimestampMS;
        public float EngineMaxRpm;
        public float EngineIdleRpm;
        public float CurrentEngineRpm;
        public float AccelerationX;
        public float AccelerationY;
        public float AccelerationZ;
        public float VelocityX;
        public float VelocityY;
        public float VelocityZ;
        public float AngularVelocityX;
        public float AngularVelocityY;
        public float AngularVelocityZ;
        public float Yaw;
        public float Pitch;
        public float Roll;
    }

    public static DataToHost CalculatePose(ReadOnlySpan<byte> e)
    {
        var td = e.BytesToStructV2<TelemetryData>();
        return new DataToHost
        {
            IsRaceOn = td.IsRaceOn != 0,
            Pitch = td.Pitch * RadToDeg,
            Roll = td.Roll * RadToDeg,
            // A yaw of -90° (heading left) becomes 90, one of 90° becomes 270.
            Yaw = (360 - td.Yaw * RadToDeg) % 360,
            PitchRate = td.AngularVelocityX * RadToDeg,
            RollRate = td.AngularVelocityZ * RadToDeg,
            YawRate = -td.AngularVelocityY * RadToDeg,
            AccSway = -td.AccelerationX,
            AccSurge = td.AccelerationZ,
            AccHeave = td.AccelerationY,
        };
    }
}
