/*
 * Unpadded frame of fifteen floats (60 bytes) in field order: six Var1x, then three Var2x, then
 * six Var3x.
 */
using System.Runtime.InteropServices;

namespace MotionHost.Core.DataStruct;

/// <summary>
/// 发往监视端口的数据帧 (UdpMonitor): Var1x/Var2x 为输入量, Var3x 为输出位姿.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MonitorData
{
    public float Var11;
    public float Var12;
    public float Var13;
    public float Var14;
    public float Var15;
    public float Var16;
    public float Var21;
    public float Var22;
    public float Var23;
    public float Var31;
    public float Var32;
    public float Var33;
    public float Var34;
    public float Var35;
    public float Var36;
}
