// Stands in for the NModbus4 package here; it is not that package. Written from how MotionHost calls it.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Modbus.Device;

/// <summary>
/// Modbus TCP master over a connected TcpClient: each request is an MBAP header (transaction id,
/// protocol 0, length, unit id) and a PDU, and the call blocks for the matching reply (the client's
/// ReceiveTimeout applies). Disposing closes the TcpClient.
/// </summary>
public sealed class ModbusIpMaster : IDisposable
{
    const byte ReadInputRegistersFunction = 0x04;
    const int MbapLength = 7;

    readonly TcpClient _tcpClient;
    readonly object _gate = new();
    ushort _transactionId;
    volatile bool _disposed;

    ModbusIpMaster(TcpClient tcpClient) => _tcpClient = tcpClient;

    public static ModbusIpMaster CreateIp(TcpClient tcpClient) => new(tcpClient);

    /// <summary>Function 0x04: reads numberOfPoints input registers from startAddress.</summary>
    public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        if (numberOfPoints is 0 or > 125)
        {
            throw new ArgumentOutOfRangeException(nameof(numberOfPoints), numberOfPoints, "A read takes 1 to 125 registers.");
        }
        Span<byte> pdu = stackalloc byte[5];
        pdu[0] = ReadInputRegistersFunction;
        BinaryPrimitives.WriteUInt16BigEndian(pdu[1..], startAddress);
        BinaryPrimitives.WriteUInt16BigEndian(pdu[3..], numberOfPoints);
        var reply = Transact(slaveAddress, pdu);
        if (reply.Length < 2 || reply[1] != numberOfPoints * 2 || reply.Length != 2 + numberOfPoints * 2)
        {
            throw new IOException($"Malformed reply to function 0x04: {reply.Length} bytes for {numberOfPoints} registers.");
        }
        var registers = new ushort[numberOfPoints];
        for (int i = 0; i < registers.Length; i++)
        {
            registers[i] = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2 + i * 2));
        }
        return registers;
    }

    /// <summary>Sends one request and returns the reply PDU (function code first).</summary>
    byte[] Transact(byte unitId, ReadOnlySpan<byte> pdu)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var stream = _tcpClient.GetStream();
            var transactionId = ++_transactionId;
            var request = new byte[MbapLength + pdu.Length];
            BinaryPrimitives.WriteUInt16BigEndian(request, transactionId);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), (ushort)(pdu.Length + 1));
            request[6] = unitId;
            pdu.CopyTo(request.AsSpan(MbapLength));
            stream.Write(request);

            while (true)
            {
                var header = new byte[MbapLength];
                stream.ReadExactly(header);
                var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                if (BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) != 0 || length is < 3 or > 254)
                {
                    throw new IOException("Reply is not a Modbus TCP frame.");
                }
                var reply = new byte[length - 1];
                stream.ReadExactly(reply);
                // A reply to an earlier, abandoned request is skipped.
                if (BinaryPrimitives.ReadUInt16BigEndian(header) != transactionId)
                {
                    continue;
                }
                if (reply[0] == (pdu[0] | 0x80))
                {
                    throw new IOException($"Modbus exception reply to function 0x{pdu[0]:X2} from unit {unitId}: exception code {reply[1]} ({ExceptionName(reply[1])}).");
                }
                if (reply[0] != pdu[0])
                {
                    throw new IOException($"Reply carries function 0x{reply[0]:X2}, request was 0x{pdu[0]:X2}.");
                }
                return reply;
            }
        }
    }

    static string ExceptionName(byte code) => code switch
    {
        1 => "illegal function",
        2 => "illegal data address",
        3 => "illegal data value",
        4 => "slave device failure",
        5 => "acknowledge",
        6 => "slave device busy",
        10 => "gateway path unavailable",
        11 => "gateway target failed to respond",
        _ => "unknown",
    };

    /// <summary>Closing the TcpClient also ends a read that is waiting for a reply.</summary>
    public void Dispose()
    {
        _disposed = true;
        _tcpClient.Dispose();
    }
}
