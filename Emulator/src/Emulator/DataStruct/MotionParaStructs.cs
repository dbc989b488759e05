/*
 * Working state for emulated six-axis motions: point-to-point moves, sine motion and return to
 * neutral. Only the parameterless constructors allocate the six-element arrays, so a value made
 * with default leaves them null. Copying a struct copies array references, so copies share and
 * mutate the same arrays.
 */
using MotionHost.Core.Enums;

namespace Emulator.DataStruct;

public struct ptpParaStruct
{
    public ushort lastSubCmd;
    public eSubState state;
    public uint stepCount;
    public float[] startPoint;
    public float[] targetPoint;
    public float[] stepVel;
    public float[] stepAcc;

    public ptpParaStruct()
    {
        lastSubCmd = 0;
        state = default;
        stepCount = 0;
        startPoint = new float[6];
        targetPoint = new float[6];
        stepVel = new float[6];
        // Per-axis acceleration defaults: 100 for the first three entries and 1000 for the last
        // three.
        stepAcc = new float[] { 100f, 100f, 100f, 1000f, 1000f, 1000f };
    }
}

public struct sinParaStruct
{
    public ushort state;
    public uint sinCount;
    public uint stopCount;
    public float[] amp;
    public float[] fre;
    public float[] pha;

    public sinParaStruct()
    {
        state = 0;
        sinCount = 0;
        stopCount = 0;
        amp = new float[6];
        fre = new float[6];
        pha = new float[6];
    }
}

public struct ToNeutralStruct
{
    public uint count;
    public float[] startPoint;

    public ToNeutralStruct()
    {
        count = 0;
        startPoint = new float[6];
    }
}
