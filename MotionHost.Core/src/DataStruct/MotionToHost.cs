using System.Runtime.InteropServices;
using MotionHost.Core.Enums;

namespace MotionHost.Core.DataStruct;

/// <summary>
/// 主链路上 控制器 -> PC 的 152 字节状态帧, 每个通信周期 (10ms) 一帧. 帧头与 HostToMotion 同位:
/// 偏移 4 为设备帧序号, 偏移 8 为设备序列号.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct MotionToHost
{
    public uint PacketLength;       // 数据包长度 <uint> 4 bytes
    public uint SequenceCount;      // 设备帧序号 <uint> 4 bytes
    public uint SerialNumber;       // 设备序列号 <uint> 4 bytes
    public uint LastMessageId;      // 最近收到的指令编号 (HostToMotion.SequenceCount) <uint> 4 bytes
    public eState StatusWord;       // 状态字 <ushort> 2 bytes
    public eSubState MotionState;   // 运动子状态 <ushort> 2 bytes
    public uint ErrorCode;          // 故障码 <uint> 4 bytes
    public uint WarningCode;        // 警告码 <uint> 4 bytes
    public byte DIword;             // 数字输入 <byte>
    public byte DOword;             // 数字输出 <byte>
    public ushort Reserved;         // 保留 <ushort> 2 bytes

    /// <summary>各缸行程 (mm, 自最短处起); 转台为角度.</summary>
    public fixed float Stroke[6];

    // 控制器当前的指令位姿 (度 / mm).
    public float Roll;
    public float Pitch;
    public float Yaw;
    public float Surge;
    public float Sway;
    public float Heave;

    public float Driver1_torque;    // 驱动器转矩 (额定转矩的千分比)
    public uint Driver1_errorCode;  // 驱动器报警码
    public float Driver1_speed;     // 缸速度 (mm/s)
    public float Driver2_torque;
    public uint Driver2_errorCode;
    public float Driver2_speed;
    public float Driver3_torque;
    public uint Driver3_errorCode;
    public float Driver3_speed;
    public float Driver4_torque;
    public uint Driver4_errorCode;
    public float Driver4_speed;
    public float Driver5_torque;
    public uint Driver5_errorCode;
    public float Driver5_speed;
    public float Driver6_torque;
    public uint Driver6_errorCode;
    public float Driver6_speed;

    public MotionToHost()
    {
        PacketLength = 152;
    }
}
