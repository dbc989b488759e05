/*
 * Fixed-layout command packet. It has a 32-byte header of counters, message ID, control words and
 * system words, followed by 24 floats, of which Var11 to Var16 are the only non-reserved ones. The
 * field sizes add up to the 128 bytes that the constructor writes into PacketLength.
 */
using MotionHost.Core.Enums;

namespace MotionHost.Core.DataStruct;
/// <summary>
/// 位于Udp2003端口，PC -> ACS 用于设置控制器工作状态(6自由度平台速度)
/// </summary>
public struct SettingCommand
{
    /// <summary>
    /// The constructor sets this to 128, the sum of the field sizes: 16 + 8 + 8 header bytes plus
    /// 24 floats of 4 bytes each. Adding or removing a field means this value must change to match.
    /// </summary>
    public uint PacketLength;       // 数据包长度 <uint> 4 bytes
    public uint SequenceCount;      // SequenceCount <uint> 4 bytes
    public uint SerialNumber;       // SerialNumber <uint> 4 bytes
    public eMessageID MessageID;    // 消息ID <uint> 4 bytes
    public ushort StatusWord;       // 控制字 <ushort> 2 bytes
    public ushort Reserved0;        // 控制字 Max Byte 2 <ushort> 2 bytes
    public ushort Reserved1;        // 控制字 Max Byte 4 <ushort> 2 bytes
    public ushort Reserved2;        // 控制字 Max Byte 6 <ushort> 2 bytes
    public uint Reserved3;          // 系统控制字 <uint> 4 bytes
    public uint Reserved4;          // 系统指令 <uint> 4 bytes
    public float Var11;
    public float Var12;
    public float Var13;
    public float Var14;
    public float Var15;
    public float Var16;
    public float Reserved5;
    public float Reserved6;
    public float Reserved7;
    public float Reserved8;
    public float Reserved9;
    public float Reserved10;
    public float Reserved11;
    public float Reserved12;
    public float Reserved13;
    public float Reserved14;
    public float Reserved15;
    public float Reserved16;
    public float Reserved17;
    public float Reserved18;
    public float Reserved19;
    public float Reserved20;
    public float Reserved21;
    public float Reserved22;

    /// <summary>
    /// Zeroes every field and sets PacketLength. default(SettingCommand), array elements and
    /// uninitialised fields do not run this constructor, so those instances carry a PacketLength of
    /// 0.
    /// </summary>
    public SettingCommand()
    {
        SequenceCount = 0;
        SerialNumber = 0;
        MessageID = 0;
        StatusWord = 0;
        Reserved0 = 0;
        Reserved1 = 0;
        Reserved2 = 0;
        Reserved3 = 0;
        Reserved4 = 0;
        Var11 = 0;
        Var12 = 0;
        Var13 = 0;
        Var14 = 0;
        Var15 = 0;
        Var16 = 0;
        Reserved5 = 0f;
        Reserved6 = 0f;
        Reserved7 = 0f;
        Reserved8 = 0f;
        Reserved9 = 0f;
        Reserved10 = 0f;
        Reserved11 = 0f;
        Reserved12 = 0f;
        Reserved13 = 0f;
        Reserved14 = 0f;
        Reserved15 = 0f;
        Reserved16 = 0f;
        Reserved17 = 0f;
        Reserved18 = 0f;
        Reserved19 = 0f;
        Reserved20 = 0f;
        Reserved21 = 0f;
        Reserved22 = 0f;
        PacketLength = 128;
    }
}
