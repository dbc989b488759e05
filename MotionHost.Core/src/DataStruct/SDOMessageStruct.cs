using System.Runtime.InteropServices;

namespace MotionHost.Core.DataStruct;

/// <summary>
/// 配置端口上的 16 字节 SDO 帧 (CANopen 风格): Ccd 0x40 读, 0x2F/0x2B/0x23 写 1/2/4 字节;
/// 应答 0x4F/0x4B/0x43, 0x80 为中止.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SDOMessageStruct
{
    public ushort NodeID;
    public ushort Ccd;
    public ushort Index;
    public ushort SubIndex;
    public uint Data;
    public uint Reserved;
}
