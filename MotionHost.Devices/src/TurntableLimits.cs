using MotionHost.Core;

namespace MotionHost.Devices;

/// <summary>由 BaseParas 计算的转台限幅参数。</summary>
public sealed record TurntableLimits(
    float MaxVelocity,   // 最大角速度 = min(MaxAngVel, MaxStrokeVel, 电机极限)
    float MaxAcceleration,   // min(MaxAngAcc, MaxStrokeAcc)
    float MinAngle,  // max(-Stroke, MinRoll) + 10
    float MaxAngle)  // min(Stroke, MaxRoll) - 10
{
    internal const float MotorSpeedUsage = 0.9f; // motor may not run at RPM all the time
    internal const float RangeMargin = 10f; // range limit offset

    /// <summary>Builds limits from the machine parameters. Throws if the parameters are unusable.</summary>
    public static TurntableLimits From(BaseParas p)
    {
        // Each check throws on the first failing parameter, so only one bad value is reported per
        // call, in this order.
        Require(p.MaxAngVel > 0, nameof(p.MaxAngVel), p.MaxAngVel);
        Require(p.MaxStrokeVel > 0, nameof(p.MaxStrokeVel), p.MaxStrokeVel);
        Require(p.MaxAngAcc > 0, nameof(p.MaxAngAcc), p.MaxAngAcc);
        Require(p.MaxStrokeAcc > 0, nameof(p.MaxStrokeAcc), p.MaxStrokeAcc);
        Require(p.GearRatio > 0, nameof(p.GearRatio), p.GearRatio);
        Require(p.MotorMaxRPM > 0, nameof(p.MotorMaxRPM), p.MotorMaxRPM);
        Require(p.Stroke > 0, "stroke", p.Stroke);

        // Converts motor RPM to output degrees per second, reduced by the usage margin. Example:
        // 3000 RPM, gear 50: 3000*360/60/50 = 360, times 0.9 = 324.
        float motorLimit = p.MotorMaxRPM * 360f / 60f / p.GearRatio * MotorSpeedUsage;

        float maxVelocity = MathF.Min(MathF.Min(p.MaxAngVel, p.MaxStrokeVel), motorLimit);
        float maxAcceleration = MathF.Min(p.MaxAngAcc, p.MaxStrokeAcc);

        // The usable range is the tighter of stroke and roll limits, pulled in by RangeMargin on
        // each side. Example: Stroke 180, MaxRoll 170 gives 160.
        float maxAngle = MathF.Min(p.Stroke, p.MaxRoll) - RangeMargin;
        float minAngle = MathF.Max(-p.Stroke, p.MinRoll) + RangeMargin;

        // A rotation range that does not exist cannot be planned.
        if (!(maxAngle > minAngle))
        {
            throw new TurntableParameterInvalidException(p.Stroke, p.MinRoll, p.MaxRoll);
        }

        return new TurntableLimits(maxVelocity, maxAcceleration, minAngle, maxAngle);
    }


    // Every checked parameter must be positive.
    private static void Require(bool ok, string name, float value)
    {
        if (!ok)
        {
            throw new TurntableParameterInvalidException(name, value);
        }
    }

    /// <summary>
    /// Only valid because From guarantees MinAngle &lt; MaxAngle; Math.Clamp throws when min
    /// exceeds max.
    /// </summary>
    public float Clamp(float angle) => Math.Clamp(angle, MinAngle, MaxAngle);
}

/// <summary>A turntable parameter is missing or unusable. Carries enough context to log it.</summary>
internal sealed class TurntableParameterInvalidException : Exception
{
    /// <summary>
    /// Set only by the single-parameter constructor; Range is set only by the range constructor, so
    /// exactly one group is non-null.
    /// </summary>
    public string? ParameterName { get; }
    public float? Value { get; }
    public (float Stroke, float MinRoll, float MaxRoll)? Range { get; }

    // Limit input error.
    public TurntableParameterInvalidException(string parameterName, float value)
        : base($"Turntable parameter {parameterName} is invalid: {value}")
    {
        ParameterName = parameterName;
        Value = value;
    }

    // Empty angle range.
    public TurntableParameterInvalidException(float stroke, float minRoll, float maxRoll)
        : base($"Turntable range is empty: stroke={stroke} MinRoll={minRoll} MaxRoll={maxRoll}")
        => Range = (stroke, minRoll, maxRoll);
}
