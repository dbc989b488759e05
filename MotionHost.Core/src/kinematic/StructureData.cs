/*
 * Derives and holds the geometry of a six-leg platform from its side lengths, actuator limits and
 * twelve hinge angles. Init stores the scalars, then UpdateStructureData places six base hinges
 * and six platform hinges on circles, derives the height range from leg 0, and builds the ArrarA
 * and ArrarM vectors that StewartKinematicV2.IK reads. Properties have private setters, so Init is
 * the only way to change them; until it runs, the arrays are empty.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra.Single;

namespace MotionHost.Core.kinematic;

public class StructureData
{
    // Scalar
    public float BaseLongSide { get; private set; }
    public float BaseShortSide { get; private set; }
    public float MotionLongSide { get; private set; }
    public float MotionShortSide { get; private set; }
    public float ActuatorShortest { get; private set; }
    public float ActuatorLongest { get; private set; }
    public float MaxStroke { get; private set; }
    public float MinHeight { get; private set; }
    public float MaxHeight { get; private set; }
    public float NeutralHeight { get; private set; }
    public float SettledPos { get; private set; }
    public float ZopTableZBottom { get; private set; }
    public float ZopTableZMiddle { get; private set; }
    /// <summary>
    /// Set only after UpdateStructureData returns, so it keeps its earlier value if hingesRad is
    /// too short.
    /// </summary>
    public bool IsInitialized { get; private set; }

    // 角度
    public const float DegToRad = 0.01745329252f; //degree to radian
    public const float RadToDeg = 57.295776f; //radian to degree
    public const float RadN120 = -2.0943951f; //-120 degree
    public const float Rad0 = 0.0f; //0 degree
    public const float Rad120 = 2.0943951f; //120 degree
    public const float Rad180 = 3.14159274f; //180 degree
    public const float RadN60 = -1.04719758f; //-60 degree
    public const float Rad60 = 1.04719758f; //60 degree
    public const float Rad30 = 0.5235988f; //30 degree
    public const float Rad90 = 1.57079637f; //90 degree
    public const float Rad150 = 2.61799383f; //150 degree
    public const float Rad210 = 3.66519141f; //210 degree
    public const float Rad240 = 4.18879032f; //240 degree
    public const float Rad270 = 4.71238947f; //270 degree
    public const float Rad330 = 5.75958586f; //330 degree
    public const float RadN90 = -1.57079637f; //-90 degree
    /// <summary>
    /// Holds the array passed to Init, not a copy. Indexes 0-5 give the base hinge angles and 6-11
    /// the platform hinge angles, in radians.
    /// </summary>
    public IReadOnlyList<float> HingesRad { get; private set; } = Array.Empty<float>();

    // 矢量
    public float[] XSI { get; private set; } = Array.Empty<float>();
    public float[] YSI { get; private set; } = Array.Empty<float>();
    public float[] ZSI { get; private set; } = Array.Empty<float>();
    public float[] XMI { get; private set; } = Array.Empty<float>();
    public float[] YMI { get; private set; } = Array.Empty<float>();
    public float[] ZMI { get; private set; } = Array.Empty<float>();
    /// <summary>
    /// Base hinge points (ArrarA) and platform hinge points in the platform frame (ArrarM), indexed
    /// by leg, both with z = 0.
    /// </summary>
    public DenseVector[] ArrarA { get; private set; } = Array.Empty<DenseVector>();
    public DenseVector[] ArrarM { get; private set; } = Array.Empty<DenseVector>();

    /// <summary>
    /// The scalars are assigned before the length check in UpdateStructureData, so a call that
    /// throws still leaves the new side and actuator values in place.
    /// </summary>
    public void Init(float baseLongSide, float baseShortSide, float motionLongSide, float motionShortSide,
        float actuatorShortest, float actuatorLongest, float[] hingesRad)
    {
        BaseLongSide = baseLongSide;
        BaseShortSide = baseShortSide;
        MotionLongSide = motionLongSide;
        MotionShortSide = motionShortSide;
        ActuatorShortest = actuatorShortest;
        ActuatorLongest = actuatorLongest;
        UpdateStructureData(hingesRad);
        IsInitialized = true;
    }

    private void UpdateStructureData(float[] hingesRad)
    {
        if (hingesRad.Length < 12)
        {
            throw new ArgumentException("Argument 'hingesRad' should has 12 items at least.", nameof(hingesRad));
        }

        HingesRad = hingesRad;
        MaxStroke = ActuatorLongest - ActuatorShortest;

        XSI = new float[6];
        YSI = new float[6];
        ZSI = new float[6];
        XMI = new float[6];
        YMI = new float[6];
        ZMI = new float[6];

        float radiusB, radiusM;
        // alphaSb is half the angle that a short side spans at the centre of a hexagon with
        // alternating long and short sides (the 2 and /2 cancel): tan α = (√3/2)/(long/short +
        // 0.5). With long = short, tan α = 0.577, so α = 30° and radiusB = short/(2·0.5) = short,
        // which is a regular hexagon.
        var alphaSb = 2 * MathF.Atan(MathF.Sqrt(3) / 2 /
                                     (BaseLongSide / BaseShortSide + 0.5f)) /
                      2;
        radiusB = BaseShortSide / 2 / MathF.Sin(alphaSb);
        var alphaSm = 2 * MathF.Atan(MathF.Sqrt(3) / 2 /
                                     (MotionLongSide / MotionShortSide + 0.5f)) /
                      2;
        radiusM = MotionShortSide / 2 / MathF.Sin(alphaSm);
        // Each base hinge lies radiusB from the centre at its hinge angle offset by α, subtracted
        // on even legs and added on odd ones. The platform hinges below use the opposite pattern.
        XSI[0] = radiusB * MathF.Cos(hingesRad[0] - alphaSb);
        YSI[0] = radiusB * MathF.Sin(hingesRad[0] - alphaSb);
        XSI[1] = radiusB * MathF.Cos(hingesRad[1] + alphaSb);
        YSI[1] = radiusB * MathF.Sin(hingesRad[1] + alphaSb);
        XSI[2] = radiusB * MathF.Cos(hingesRad[2] - alphaSb);
        YSI[2] = radiusB * MathF.Sin(hingesRad[2] - alphaSb);
        XSI[3] = radiusB * MathF.Cos(hingesRad[3] + alphaSb);
        YSI[3] = radiusB * MathF.Sin(hingesRad[3] + alphaSb);
        XSI[4] = radiusB * MathF.Cos(hingesRad[4] - alphaSb);
        YSI[4] = radiusB * MathF.Sin(hingesRad[4] - alphaSb);
        XSI[5] = radiusB * MathF.Cos(hingesRad[5] + alphaSb);
        YSI[5] = radiusB * MathF.Sin(hingesRad[5] + alphaSb);


        XMI[0] = radiusM * MathF.Cos(hingesRad[6] + alphaSm);
        YMI[0] = radiusM * MathF.Sin(hingesRad[6] + alphaSm);
        XMI[1] = radiusM * MathF.Cos(hingesRad[7] - alphaSm);
        YMI[1] = radiusM * MathF.Sin(hingesRad[7] - alphaSm);
        XMI[2] = radiusM * MathF.Cos(hingesRad[8] + alphaSm);
        YMI[2] = radiusM * MathF.Sin(hingesRad[8] + alphaSm);
        XMI[3] = radiusM * MathF.Cos(hingesRad[9] - alphaSm);
        YMI[3] = radiusM * MathF.Sin(hingesRad[9] - alphaSm);
        XMI[4] = radiusM * MathF.Cos(hingesRad[10] + alphaSm);
        YMI[4] = radiusM * MathF.Sin(hingesRad[10] + alphaSm);
        XMI[5] = radiusM * MathF.Cos(hingesRad[11] - alphaSm);
        YMI[5] = radiusM * MathF.Sin(hingesRad[11] - alphaSm);

        // Heights come from leg 0 alone with the platform unrotated: sqrt(length² − horizontal
        // offset²). With a 300 offset and actuator lengths of 500 and 700, MinHeight = 400,
        // MaxHeight ≈ 632.46 and NeutralHeight ≈ 516.23. A length shorter than the offset gives
        // NaN.
        MinHeight = MathF.Sqrt(MathF.Pow(ActuatorShortest, 2) -
                               MathF.Pow(XSI[0] - XMI[0], 2) -
                               MathF.Pow(YSI[0] - YMI[0], 2));
        MaxHeight = MathF.Sqrt(MathF.Pow(ActuatorLongest, 2) -
                               MathF.Pow(XSI[0] - XMI[0], 2) -
                               MathF.Pow(YSI[0] - YMI[0], 2));
        NeutralHeight = (MaxHeight + MinHeight) / 2;
        // Both add the same two fixed constants, to the bottom height and to the neutral height.
        ZopTableZBottom = MinHeight + 82.0005f + 162.0017f;
        ZopTableZMiddle = NeutralHeight + 82.0005f + 162.0017f;
        // The pose z that puts the platform at MinHeight, since IK adds NeutralHeight to pose z.
        // In the example above it is 400 − 516.23 = −116.23.
        SettledPos = MinHeight - NeutralHeight;

        // ZMI records the lowest height, while ArrarM below keeps z = 0 and IK supplies the
        // height.
        for (var i = 0; i < 6; i++) ZMI[i] = MinHeight;

        var iSBHinge = new DenseVector([XSI[0], YSI[0], 0]);
        var iiSBHinge = new DenseVector([XSI[1], YSI[1], 0]);
        var iiiSBHinge = new DenseVector([XSI[2], YSI[2], 0]);
        var ivSBHinge = new DenseVector([XSI[3], YSI[3], 0]);
        var vSBHinge = new DenseVector([XSI[4], YSI[4], 0]);
        var viSBHinge = new DenseVector([XSI[5], YSI[5], 0]);
        ArrarA = [iSBHinge, iiSBHinge, iiiSBHinge, ivSBHinge, vSBHinge, viSBHinge];

        var iMTHinge = new DenseVector([XMI[0], YMI[0], 0]);
        var iiMTHinge = new DenseVector([XMI[1], YMI[1], 0]);
        var iiiMTHinge = new DenseVector([XMI[2], YMI[2], 0]);
        var ivMTHinge = new DenseVector([XMI[3], YMI[3], 0]);
        var vMTHinge = new DenseVector([XMI[4], YMI[4], 0]);
        var viMTHinge = new DenseVector([XMI[5], YMI[5], 0]);
        ArrarM = [iMTHinge, iiMTHinge, iiiMTHinge, ivMTHinge, vMTHinge, viMTHinge];
    }
}
