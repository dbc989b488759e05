// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
using System.Buffers.Binary;
using System.Text;

namespace Tftp.Net;

/// <summary>
/// RFC 1350 packets: RRQ/WRQ (opcode, file name, 0, mode, 0), DATA (opcode, block, up to 512
/// bytes), ACK (opcode, block), ERROR (opcode, code, message, 0). Numbers are big-endian.
/// </summary>
internal static class TftpPacket
{
    public const ushort ReadRequest = 1;
    public const ushort WriteRequest = 2;
    public const ushort Data = 3;
    public const ushort Ack = 4;
    public const ushort Error = 5;

    public const int BlockSize = 512;

    /// <summary>Large enough for any UDP datagram, so a long error text is never cut.</summary>
    public const int MaxPacketSize = 65536;

    public static byte[] Request(ushort opcode, string filename, string mode)
    {
        var name = Encoding.UTF8.GetBytes(filename);
        var modeBytes = Encoding.ASCII.GetBytes(mode);
        var packet = new byte[2 + name.Length + 1 + modeBytes.Length + 1];
        BinaryPrimitives.WriteUInt16BigEndian(packet, opcode);
        name.CopyTo(packet, 2);
        modeBytes.CopyTo(packet, 2 + name.Length + 1);
        return packet;
    }

    public static byte[] DataPacket(ushort block, byte[] data, int count)
    {
        var packet = new byte[4 + count];
        BinaryPrimitives.WriteUInt16BigEndian(packet, Data);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), block);
        Array.Copy(data, 0, packet, 4, count);
        return packet;
    }

    public static byte[] AckPacket(ushort block)
    {
        var packet = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(packet, Ack);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), block);
        return packet;
    }

    public static byte[] ErrorPacket(TftpErrorPacket error)
    {
        var message = Encoding.UTF8.GetBytes(error.ErrorMessage ?? string.Empty);
        var packet = new byte[4 + message.Length + 1];
        BinaryPrimitives.WriteUInt16BigEndian(packet, Error);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), error.ErrorCode);
        message.CopyTo(packet, 4);
        return packet;
    }

    /// <summary>Opcode of a packet of at least 4 bytes.</summary>
    public static ushort Opcode(byte[] packet) => BinaryPrimitives.ReadUInt16BigEndian(packet);

    /// <summary>Block number of a DATA or ACK packet.</summary>
    public static ushort Block(byte[] packet) => BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));

    /// <summary>The peer's code and text as sent; the text ends at the first 0 byte.</summary>
    public static TftpErrorPacket ParseError(byte[] packet, int length)
    {
        var code = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
        var text = packet.AsSpan(4, length - 4);
        var end = text.IndexOf((byte)0);
        return new TftpErrorPacket(code, Encoding.UTF8.GetString(end >= 0 ? text[..end] : text));
    }

    /// <summary>Reads an RRQ or WRQ; anything else, or a request missing its 0 bytes, is false.</summary>
    public static bool TryParseRequest(byte[] packet, int length, out ushort opcode, out string filename, out string mode)
    {
        opcode = 0;
        filename = mode = string.Empty;
        if (length < 4)
            return false;
        opcode = Opcode(packet);
        if (opcode != ReadRequest && opcode != WriteRequest)
            return false;
        var rest = packet.AsSpan(2, length - 2);
        var nameEnd = rest.IndexOf((byte)0);
        if (nameEnd <= 0)
            return false;
        var modeEnd = rest[(nameEnd + 1)..].IndexOf((byte)0);
        if (modeEnd <= 0)
            return false;
        filename = Encoding.UTF8.GetString(rest[..nameEnd]);
        mode = Encoding.ASCII.GetString(rest.Slice(nameEnd + 1, modeEnd));
        return true;
    }
}
