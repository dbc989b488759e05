/*
 * Turns one tick of acceleration and angular rate into a six-value motion command, using static
 * filter and integrator state that persists across calls at a fixed step Ts of 0.01 s. Inputs are
 * dead-zoned and clipped in place. Acceleration is then high-pass filtered and integrated into
 * displacement. In Flight mode, low-passed acceleration also becomes rate-limited tilt angles.
 * Angular rate is high-pass filtered and integrated into angles. Racing mode instead adds direct
 * pitch and roll from filtered acceleration and its jerk. Reset clears all history, and the
 * third-order path only picks up new parameters through ReloadHpFilterIntegrator.
 */
using System;

namespace MotionHost.Cueing;

public enum CueingMode
{
    Flight = 0,
    Racing = 1
}

public enum HighPassIntegratorOrder
{
    SecondOrder = 2,
    ThirdOrder = 3
}
public static class Cueing
{
    /// <summary>
    /// Receives the displacement from whichever high-pass path is selected. Calculate scales this
    /// shared array itself by 1000 on every call.
    /// </summary>
    private static readonly double[] Displacement = new double[3];
    /// <summary>
    /// Index 0 holds the tilt roll and index 1 the tilt pitch; index 2 is only ever set to zero.
    /// </summary>
    private static readonly double[] LimitedTiltAngles = new double[3];
    private static readonly HighPassFilter HpFilter = new HighPassFilter(Ts);
    private static readonly DynamicLowPassFilter LpFilter = new DynamicLowPassFilter(Ts);
    private static readonly HighPassFilter HpFilter2 = new HighPassFilter(Ts);
    private static readonly SingleIntegrator SingleIntegrator = new SingleIntegrator();
    private static readonly DoubleIntegrator DoubleIntegrator = new DoubleIntegrator();
    private static readonly AngleVelocityLimiter AngleVelocityLimiter = new AngleVelocityLimiter(Ts);
    private static readonly HeadingDifferentialController HeadingDifferentialController = new HeadingDifferentialController();

    private const double Ts = 0.01;

    public static HighPassIntegratorOrder HighPassIntegratorOrder { get; set; } = HighPassIntegratorOrder.SecondOrder;

    public static double HighPassDamping { get; set; } = 1;
    public static double HighPassCutoffFrequency1 { get; set; } = 1.5;
    public static double HighPassCutoffFrequency2 { get; set; } = 1.5;
    public static double LowPassDamping { get; set; } = 1;
    public static double LowPassCutoffFrequency { get; set; } = 3;
    public static double KpPitch { get; set; } = 1;
    public static double KpRoll { get; set; } = 1;
    public static double KpYaw { get; set; } = 0;
    public static double KpSway { get; set; } = 1;
    public static double KpSurge { get; set; } = 1;
    public static double KpHeave { get; set; } = 1;
    public static double CoefKpPitch { get; set; } = 1;
    public static double CoefKpRoll { get; set; } = 1;
    public static double WashoutRate { get; set; } = 2.0;
    public static double MaxVel { get; set; } = 3.0;
    public static float AngleHighPassDamping { get; set; } = 1;
    public static float AngleHighPassCutoffFrequency { get; set; } = 1.5f;

    /// <summary>
    /// The first three entries are acceleration thresholds and the last three are angular-rate
    /// thresholds. The all-zero default zeroes nothing, because a magnitude is never below 0.
    /// </summary>
    public static float[] DeadZone { get; set; } = new float[6];

    /// <summary>
    /// Symmetric limits: the first three apply to acceleration and the last three to angular rate.
    /// </summary>
    public static float[] Clipping { get; set; } = new float[6]
    {
        5f,
        5f,
        5f,
        90f,
        90f,
        90f
    };

    /// <summary>
    /// Defaults to Flight, the enum's zero value.
    /// </summary>
    public static CueingMode Mode { get; set; }

    public static double KSurgePitch { get; set; } = 0;

    public static double KSwayRoll { get; set; } = 0;

    /// <summary>
    /// For this and the other direct limits, a value of exactly zero skips the check, so zero means
    /// unbounded on that side rather than a limit at 0.
    /// </summary>
    public static double DirectPitchMax { get; set; } = 0;

    public static double DirectPitchMin { get; set; } = 0;

    public static double DirectRollMax { get; set; } = 0;

    public static double DirectRollMin { get; set; } = 0;

    public static double KSurgePitchJerk { get; set; } = 0;

    public static double KSwayRollJerk { get; set; } = 0;

    /// <summary>
    /// Applied to the summed roll and pitch. As with the direct limits, a zero value disables the
    /// check.
    /// </summary>
    public static double CompositePitchMax { get; set; } = 0;

    public static double CompositePitchMin { get; set; } = 0;

    public static double CompositeRollMax { get; set; } = 0;

    public static double CompositeRollMin { get; set; } = 0;

    /// <summary>
    /// Previous filtered surge and sway acceleration, used for the jerk difference. They are only
    /// updated in Racing mode.
    /// </summary>
    private static double _lastAccSurge;
    private static double _lastAccSway;

    private static double _directAccLpCutoffFrequency = 10.0;

    private static Filters.Butterworth6AxisLowPassFilter DirectAccLpFilter =
        new(_directAccLpCutoffFrequency, 1 / Ts);

    /// <summary>
    /// Only indices 0 and 1 are written; the other four channels of the Butterworth filter always
    /// see zero.
    /// </summary>
    private static readonly float[] _directAccLpInput = new float[6];
    private static float[] _directAccLpOutput = new float[6];

    public static double DirectAccLpCutoffFrequency
    {
        get => _directAccLpCutoffFrequency;
        // Rebuilding creates a fresh filter, which discards its history. The rebuild happens only
        // when the value actually changes.
        set
        {
            if (_directAccLpCutoffFrequency == value)
                return;

            _directAccLpCutoffFrequency = value;
            ReloadDirectAccLpFilter();
        }
    }

    private static HpFilter3rd_Integrate HpFilter3RdIntegrate
        = new HpFilter3rd_Integrate(Ts);

    /// <summary>
    /// Only acts when ThirdOrder is selected, so call it after selecting that order or after
    /// changing the damping or cutoffs. Until then the constructor defaults (damping 1, both
    /// cutoffs 2.0) apply. HighPassCutoffFrequency1 goes to the second-order cutoff parameter and
    /// HighPassCutoffFrequency2 to the first-order one.
    /// </summary>
    public static void ReloadHpFilterIntegrator()
    {
        if (HighPassIntegratorOrder == HighPassIntegratorOrder.ThirdOrder)
            HpFilter3RdIntegrate =
                new HpFilter3rd_Integrate(Ts, HighPassDamping, HighPassCutoffFrequency1, HighPassCutoffFrequency2);
    }

    /// <summary>
    /// A cutoff of zero or below keeps the existing filter; Calculate then bypasses it.
    /// </summary>
    public static void ReloadDirectAccLpFilter()
    {
        if (DirectAccLpCutoffFrequency > 0)
            DirectAccLpFilter = new Filters.Butterworth6AxisLowPassFilter(DirectAccLpCutoffFrequency, 1 / Ts);
    }

    /// <summary>
    /// Mutates acceleration and anglesRate in place. Both need exactly three entries, since the
    /// dead-zone and clipping loops run over acceleration's length and index the six-entry tables
    /// at i and i+3. Returns a new array on every call.
    /// </summary>
    public static float[] Calculate(double[] acceleration, double[] angles, double[] anglesRate)
    {
        var hpOut = new double[3];
        var lpOut = new double[3];
        var posAngleHpOut = new double[3];
        var posAngleHpInt = new double[3];

        ApplyDeadZone(acceleration, anglesRate, DeadZone);
        ApplyClipping(acceleration, anglesRate, Clipping);

        // If the order is neither value, Displacement keeps its previous contents.
        if (HighPassIntegratorOrder == HighPassIntegratorOrder.SecondOrder)
        {
            HpFilter.Filter(acceleration, hpOut, HighPassDamping, HighPassCutoffFrequency1);
            DoubleIntegrator.Integrate(hpOut, Displacement, Ts);
        }
        else if (HighPassIntegratorOrder == HighPassIntegratorOrder.ThirdOrder)
        {
            HpFilter3RdIntegrate.Filter3rd(acceleration, Displacement);
        }

        if (Mode == CueingMode.Flight)
        {
            LpFilter.Filter(acceleration, lpOut, LowPassDamping, LowPassCutoffFrequency);
            // Tilt coordination clamps lpOut in place before taking arcsines.
            var tiltAngles = ApplyTiltCoordination(lpOut, CoefKpPitch, CoefKpRoll);
            // The tilt angles are in degrees, so MaxVel acts in degrees per second. At the default
            // of 3, each tick moves at most 0.03.
            AngleVelocityLimiter.LimitAngleVelocity(tiltAngles, LimitedTiltAngles, MaxVel);
        }
        else
        {
            // The limiter's history is not touched here, so returning to Flight ramps from the
            // last Flight output.
            LimitedTiltAngles[0] = 0.0;
            LimitedTiltAngles[1] = 0.0;
            LimitedTiltAngles[2] = 0.0;
        }

        // Single-precision settings widen to double. Channels 0, 1 and 2 of the integrated result
        // feed roll, pitch and yaw.
        HpFilter2.Filter(anglesRate, posAngleHpOut, AngleHighPassDamping, AngleHighPassCutoffFrequency);
        SingleIntegrator.Integrate(posAngleHpOut, Ts, posAngleHpInt);

        double directSurgePitch = 0, directSwayRoll = 0;
        if (Mode == CueingMode.Racing)
        {
            double accX, accY;
            if (DirectAccLpCutoffFrequency > 0)
            {
                _directAccLpInput[0] = (float)acceleration[0];
                _directAccLpInput[1] = (float)acceleration[1];
                DirectAccLpFilter.Apply(_directAccLpInput, ref _directAccLpOutput);
                accX = _directAccLpOutput[0];
                accY = _directAccLpOutput[1];
            }
            else
            {
                accX = acceleration[0];
                accY = acceleration[1];
            }

            // Signs are inverted: with KSurgePitch 2, an accX of 1 gives −2.
            directSurgePitch = -KSurgePitch * accX;
            directSwayRoll = -KSwayRoll * accY;

            if (KSurgePitchJerk != 0)
            {
                // Finite difference over one tick. For example, accX moving from 0.5 to 0.7 gives
                // a jerk of 20, and with KSurgePitchJerk 0.1 this subtracts 2 from the pitch.
                double jerkSurge = (accX - _lastAccSurge) / Ts;
                directSurgePitch -= KSurgePitchJerk * jerkSurge;
            }

            if (KSwayRollJerk != 0)
            {
                double jerkSway = (accY - _lastAccSway) / Ts;
                directSwayRoll -= KSwayRollJerk * jerkSway;
            }

            if (DirectPitchMin != 0 && directSurgePitch < DirectPitchMin)
                directSurgePitch = DirectPitchMin;
            if (DirectPitchMax != 0 && directSurgePitch > DirectPitchMax)
                directSurgePitch = DirectPitchMax;
            if (DirectRollMin != 0 && directSwayRoll < DirectRollMin)
                directSwayRoll = DirectRollMin;
            if (DirectRollMax != 0 && directSwayRoll > DirectRollMax)
                directSwayRoll = DirectRollMax;

            // Stored after use so the next tick's jerk is relative to this tick; this happens even
            // when the jerk gains are zero.
            _lastAccSurge = accX;
            _lastAccSway = accY;
        }

        // Roll sums the scaled integrated roll rate, the tilt roll and the direct sway-roll; pitch
        // is built the same way.
        double roll = KpRoll * posAngleHpInt[0] + LimitedTiltAngles[0] + directSwayRoll;
        double pitch = KpPitch * posAngleHpInt[1] + LimitedTiltAngles[1] + directSurgePitch;

        if (CompositePitchMin != 0 && pitch < CompositePitchMin) pitch = CompositePitchMin;
        if (CompositePitchMax != 0 && pitch > CompositePitchMax) pitch = CompositePitchMax;
        if (CompositeRollMin != 0 && roll < CompositeRollMin) roll = CompositeRollMin;
        if (CompositeRollMax != 0 && roll > CompositeRollMax) roll = CompositeRollMax;

        // Scales the shared array itself, not a copy, before it feeds surge, sway and heave.
        for (var i = 0; i < 3; i++)
        {
            Displacement[i] *= 1000;
        }

        // Order is roll, pitch, yaw, surge, sway, heave.
        var motionCommand = new float[6];
        motionCommand[0] = (float)roll;
        motionCommand[1] = (float)pitch;
        motionCommand[2] = (float)(KpYaw * posAngleHpInt[2]);
        motionCommand[3] = (float)(KpSurge * Displacement[0]);
        motionCommand[4] = (float)(KpSway * Displacement[1]);
        motionCommand[5] = (float)(KpHeave * Displacement[2]);

        return motionCommand;
    }

    /// <summary>
    /// A value whose magnitude is strictly below its threshold becomes 0. Rate channel i uses
    /// threshold i+3.
    /// </summary>
    private static void ApplyDeadZone(double[] acceleration, double[] anglesRate, float[] deadZone)
    {
        for (var i = 0; i < acceleration.Length; i++)
        {
            if (Math.Abs(acceleration[i]) < deadZone[i])
            {
                acceleration[i] = 0;
            }

            if (Math.Abs(anglesRate[i]) < deadZone[i + 3])
            {
                anglesRate[i] = 0;
            }
        }
    }

    /// <summary>
    /// Clamps each value to plus or minus its limit, with rate channel i using limit i+3.
    /// </summary>
    private static void ApplyClipping(double[] acceleration, double[] anglesRate, float[] clipping)
    {
        for (var i = 0; i < acceleration.Length; i++)
        {
            if (acceleration[i] < -clipping[i])
            {
                acceleration[i] = -clipping[i];
            }
            else if (acceleration[i] > clipping[i])
            {
                acceleration[i] = clipping[i];
            }

            if (anglesRate[i] < -clipping[i + 3])
            {
                anglesRate[i] = -clipping[i + 3];
            }
            else if (anglesRate[i] > clipping[i + 3])
            {
                anglesRate[i] = clipping[i + 3];
            }
        }
    }

    /// <summary>
    /// The clamp keeps the arcsine input within ±0.25, so tilt never exceeds about 14.48 degrees.
    /// For example, 0.25 gives 0.2527 rad, or 14.48°, and pitch becomes −14.48 with kpPitch 1.
    /// </summary>
    private static double[] ApplyTiltCoordination(double[] acceleration, double kpPitch = 1, double kpRoll = 1)
    {
        acceleration[0] = Math.Clamp(acceleration[0], -0.25, 0.25);
        acceleration[1] = Math.Clamp(acceleration[1], -0.25, 0.25);

        var dblPitchOut = Math.Asin(acceleration[0]);
        var dblRollOut = Math.Asin(acceleration[1]);

        dblPitchOut *= 180 / Math.PI * -kpPitch;
        dblRollOut *= 180 / Math.PI * kpRoll;

        // Roll comes first, from acceleration[1], and pitch second, from acceleration[0], matching
        // the limiter's indices.
        return new[] { dblRollOut, dblPitchOut };
    }

    /// <summary>
    /// Clears history only; settings and filter instances are kept.
    /// </summary>
    public static void Reset()
    {
        Array.Fill(Displacement, 0.0);
        Array.Fill(LimitedTiltAngles, 0.0);
        HpFilter.Reset();
        HpFilter2.Reset();
        LpFilter.Reset();
        SingleIntegrator.Reset();
        DoubleIntegrator.Reset();
        AngleVelocityLimiter.Reset();
        HpFilter3RdIntegrate.Reset();
        DirectAccLpFilter.Clear();
        _lastAccSurge = 0;
        _lastAccSway = 0;
    }
}
