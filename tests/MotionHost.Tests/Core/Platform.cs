using MotionHost.Core.kinematic;

namespace MotionHost.Tests.Core;

/// <summary>The six-axis geometry the emulator starts with (its Hardware.json defaults, in mm).</summary>
internal static class Platform
{
    public const float BaseLongSide = 1600, BaseShortSide = 250, MotionLongSide = 1200, MotionShortSide = 250;
    public const float ZeroLength = 550, Stroke = 450;

    /// <summary>Base hinges 0-5 and moving hinges 6-11, as MotionBase lays them out after reading Hardware.json.</summary>
    public static readonly float[] Hinges =
    [
        -float.Pi * 2 / 3, -float.Pi * 2 / 3, 0, 0, float.Pi * 2 / 3, float.Pi * 2 / 3,
        float.Pi, -float.Pi / 3, -float.Pi / 3, float.Pi / 3, float.Pi / 3, float.Pi,
    ];

    public static StructureData Structure()
    {
        var sd = new StructureData();
        sd.Init(BaseLongSide, BaseShortSide, MotionLongSide, MotionShortSide,
            ZeroLength + Stroke, ZeroLength + Stroke + Stroke, Hinges);
        return sd;
    }
}
