using System.Runtime.InteropServices;
using MotionHost.Core.Enums;

namespace MotionHost.Core.DataStruct;

/// <summary>
/// 主链路上 PC -> 控制器的 128 字节指令帧. 按原始内存收发 (StructToBytesSpan / BytesToStructV2),
/// 字段的顺序与宽度即线上格式: 32 字节帧头, 6 个位姿量, 18 个参数量.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HostToMotion
{
    public uint PacketLength;       // 数据包长度 <uint> 4 bytes
    public uint SequenceCount;      // 指令编号 <uint> 4 bytes
    public uint Reversed;           // 保留 <uint> 4 bytes
    public eMessageID MessageID;    // 消息ID <uint> 4 bytes
    public eCommandWord CommandWord; // 控制字 <ushort> 2 bytes
    public ushort PlaybackFileID;   // 回放文件号 <ushort> 2 bytes
    public ushort SubCmd;           // 子命令 <ushort> 2 bytes
    public ushort Reversed3;        // 保留 <ushort> 2 bytes
    public uint Reversed4;          // 保留 <uint> 4 bytes
    public uint Reversed5;          // 保留 <uint> 4 bytes

    public float Roll;
    public float Pitch;
    public float Yaw;
    public float Surge;
    public float Sway;
    public float Heave;

    public float Var11;
    public float Var12;
    public float Var13;
    public float Var14;
    public float Var15;
    public float Var16;
    public float Var21;
    public float Var22;
    public float Var23;
    public float Var24;
    public float Var25;
    public float Var26;
    public float Var31;
    public float Var32;
    public float Var33;
    public float Var34;
    public float Var35;
    public float Var36;

    public HostToMotion()
    {
        PacketLength = 128;
    }
}
