/*
 * Converts one fixed-layout WRC Generations UDP packet of 70 consecutive floats into a DataToHost
 * with attitude, vehicle-frame velocity, angular rates and accelerations. Attitude comes from the
 * m_x/y/zd and m_x/y/zr triples through GameDataConverter, and the velocity triple is rotated into
 * vehicle axes with the same two triples. Rates and accelerations are derived across calls from
 * the packet's own m_time. Each instance therefore keeps per-axis calculator state plus the
 * previous result, which also drives spike rejection for the rates. Reset clears all of it, and
 * GameSourceWRCG calls it when the UDP client disconnects.
 */
using System.Numerics;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;
/// <summary>
/// 在Windows下UDP data必须放在20777端口才能被读取
/// </summary>
public class WRCGPoseCalculator
{
    /// <summary>
    /// Filled field by field in declaration order: 70 floats, or 280 bytes, the length
    /// GameSourceWRCG requires. Of these, only m_time and the v, r and d triples are read.
    /// </summary>
    private struct TelemetryData
    {
        /// <summary>
        /// 单位：秒，在比赛开始后从零开始计时
        /// </summary>
        public float m_time;

        public float Var1;
        public float Var2;
        public float Var3;

        /// <summary>
        /// 车辆位置
        /// </summary>
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float Var7;

        public float m_xv;
        public float m_yv;
        public float m_zv;
        /// <summary>
        /// 横滚角度
        /// </summary>
        public float m_xr; // 横滚角度 左右
        public float m_yr; // 横滚角度 垂直
        public float m_zr; // 横滚角度 前后

        /// <summary>
        /// 俯仰角
        /// </summary>
        public float m_xd; // 俯仰角 左右
        public float m_yd; // 俯仰角 垂直
        public float m_zd; // 俯仰角 前后
        public float Var17;
        public float Var18;
        public float Var19;
        public float Var20;
        public float Var21;
        public float Var22;
        public float Var23;
        public float Var24;
        public float Var25;
        public float Var26;
        public float Var27;
        public float Var28;
        public float Var29;
        public float Var30;
        public float Var31;
        public float Var32;
        public float Var33;
        public float Var34;
        public float Var35;
        public float Var36;
        public float Var37;
        public float Var38;
        public float Var39;
        public float Var40;
        public float Var41;
        public float Var42;
        public float Var43;
        public float Var44;
        public float Var45;
        public float Var46;
        public float Var47;
        public float Var48;
        public float Var49;
        public float Var50;
        public float Var51;
        public float Var52;
        public float Var53;
        public float Var54;
        public float Var55;
        public float Var56;
        public float Var57;
        public float Var58;
        public float Var59;
        public float Var60;
        public float Var61;
        public float Var62;
        public float Var63;
        public float Var64;
        public float Var65;
        public float Var66;
        public float Var67;
        public float Var68;
        public float Var69;
    }

    /// <summary>
    /// Yaw uses the 0 to 360 range with an extra argument of 4; pitch and roll use the -180 to 180
    /// range.
    /// </summary>
    private readonly AngularRateCalculator _yawRateCalculator = new(AngularRateCalculator.AngleRange.ZeroTo360, 4);
    private readonly AngularRateCalculator _pitchRateCalculator = new(AngularRateCalculator.AngleRange.Negative180To180);
    private readonly AngularRateCalculator _rollRateCalculator = new(AngularRateCalculator.AngleRange.Negative180To180);
    /// <summary>
    /// One calculator per velocity axis, each built with 4: X for sway, Y for surge, Z for heave.
    /// </summary>
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorX = new(4);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorY = new(4);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorZ = new(4);

    /// <summary>
    /// Previous returned result. It stays null until the first packet after construction or Reset,
    /// and while it is null spike rejection is skipped.
    /// </summary>
    private DataToHost? _priviousData;

    /// <param name="e">UDP data</param>
    public DataToHost CalculatePose(ReadOnlySpan<byte> e)
    {
        DataToHost result = new();
        TelemetryData td = e.BytesToStructV2<TelemetryData>();

        result.Time = td.m_time;
        // Pitch is negated, and yaw is mirrored as 360 minus the converter's value, so 90 becomes
        // 270.
        result.Pitch = 0 - GameDataConverter.CalculatePitch(td.m_xd, td.m_zd, td.m_yd);
        result.Roll = GameDataConverter.CalculateRoll(td.m_xr, td.m_zr, td.m_yr);
        result.Yaw = 360 - GameDataConverter.CalculateYaw(td.m_xd, td.m_yd);

        var vec1 = new Vector3(td.m_xv, td.m_yv, td.m_zv);
        var vec2 = new Vector3(td.m_xd, td.m_yd, td.m_zd);
        var vec3 = new Vector3(td.m_xr, td.m_yr, td.m_zr);

        // Rotates the world-frame velocity into vehicle axes using the d and r triples.
        var velocity = GameDataConverter.TransformToVehicleCoordinates(vec1, vec2, vec3);

        // Sway and surge are the negated vehicle-frame Y and X.
        result.VelocitySway = 0 - velocity.Y;
        result.VelocitySurge = 0 - velocity.X;
        result.VelocityHeave = velocity.Z; // 垂直速度，上报为向上正，向下负

        // Spike rejection applies when the rate exceeds 500 in magnitude or the angle moved more
        // than 10 since the previous packet. In either case the previous rate is kept and the
        // calculator is reset so the jump leaves its history. For example, a pitch change from 3
        // to 15 differs by 12, so the previous PitchRate is reused.
        float pitchRate = (float)_pitchRateCalculator.CalculateAngularRate(result.Pitch, result.Time);
        if (_priviousData != null
            && (float.Abs(pitchRate) > 500f || float.Abs(result.Pitch - _priviousData.Value.Pitch) > 10f)
            )
        {
            result.PitchRate = _priviousData.Value.PitchRate;
            _pitchRateCalculator.Reset();
        }
        else
        {
            result.PitchRate = pitchRate;
        }

        float rollRate = (float)_rollRateCalculator.CalculateAngularRate(result.Roll, result.Time);
        if (_priviousData != null
            && (float.Abs(rollRate) > 500f || float.Abs(result.Roll - _priviousData.Value.Roll) > 10f)
            )
        {
            result.RollRate = _priviousData.Value.RollRate;
            _rollRateCalculator.Reset();
        }
        else
        {
            result.RollRate = rollRate;
        }

        // At the yaw range boundary the angle jumps by nearly 360; for example, 359 to 1 differs
        // by 358. Whenever a previous result exists, that wrap frame takes the previous rate.
        float yawRate = (float)_yawRateCalculator.CalculateAngularRate(result.Yaw, result.Time);
        if (_priviousData != null
            && (float.Abs(yawRate) > 500f || float.Abs(result.Yaw - _priviousData.Value.Yaw) > 10f)
            )
        {
            result.YawRate = _priviousData.Value.YawRate;
            _yawRateCalculator.Reset();
        }
        else
        {
            result.YawRate = yawRate;
        }

        // Velocities are timestamped with m_time, like the rates.
        result.AccSway = (float)_accelerationCalculatorX.CalculateAcceleration(result.Time, result.VelocitySway);
        result.AccSurge = (float)_accelerationCalculatorY.CalculateAcceleration(result.Time, result.VelocitySurge);
        result.AccHeave = (float)_accelerationCalculatorZ.CalculateAcceleration(result.Time, result.VelocityHeave);

        // Stored after all rates are chosen, so a rejected rate keeps carrying forward until a
        // packet passes the checks.
        _priviousData = result;
        return result;
    }

    /// <summary>
    /// After this, the next packet has no previous result, so its raw rates are accepted without
    /// spike checks.
    /// </summary>
    public void Reset()
    {
        _pitchRateCalculator.Reset();
        _rollRateCalculator.Reset();
        _yawRateCalculator.Reset();
        _accelerationCalculatorX.Reset();
        _accelerationCalculatorY.Reset();
        _accelerationCalculatorZ.Reset();
        _priviousData = null;
    }
}
