using System.Runtime.InteropServices;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// One 52-byte GTA V telemetry datagram: 13 little-endian floats read by position. The tree gives
/// only the size and the nine names GameSourceGTAV reads; their order here is the order it reads
/// them in, and the four floats it never reads are taken to be the last four.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DGPDStruct
{
    public float Pitch;
    public float Roll;
    public float Yaw;
    public float AnglesRatePitch;
    public float AnglesRateRoll;
    public float AnglesRateYaw;
    public float AccSway;
    public float AccSurge;
    public float AccHeave;
    public float Var10;
    public float Var11;
    public float Var12;
    public float Var13;
}
