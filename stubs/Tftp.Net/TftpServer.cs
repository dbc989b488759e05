// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
using System.Net;
using System.Net.Sockets;

namespace Tftp.Net;

/// <summary>
/// Listens for RRQ/WRQ on one port. Each request gets a transfer on a new port of the same
/// address; a handler of OnReadRequest/OnWriteRequest either starts it with a stream (the file
/// to send, or where to write the received file) or cancels it with an error packet. Handlers
/// run on the server's background thread.
/// </summary>
public class TftpServer : IDisposable
{
    private readonly IPEndPoint _localEndPoint;
    private Socket? _socket;
    private volatile bool _disposed;

    public event TftpServerEventHandler? OnReadRequest;
    public event TftpServerEventHandler? OnWriteRequest;

    public TftpServer(IPAddress localAddress, int port)
    {
        _localEndPoint = new IPEndPoint(localAddress, port);
    }

    /// <summary>Binds the port (throws if it is taken) and starts listening.</summary>
    public void Start()
    {
        var socket = new Socket(_localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(_localEndPoint);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        _socket = socket;
        new Thread(Listen) { IsBackground = true, Name = "TFTP server " + _localEndPoint }.Start();
    }

    private void Listen()
    {
        var buffer = new byte[TftpPacket.MaxPacketSize];
        while (!_disposed)
        {
            EndPoint client = new IPEndPoint(
                _localEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int length;
            try
            {
                length = _socket!.ReceiveFrom(buffer, ref client);
            }
            catch (SocketException) when (!_disposed)
            {
                // Windows reports an earlier packet's ICMP "port unreachable" here; keep listening.
                continue;
            }
            catch
            {
                return;
            }

            if (!TftpPacket.TryParseRequest(buffer, length, out var opcode, out var filename, out var mode))
                continue;
            if (!mode.Equals(nameof(TftpTransferMode.octet), StringComparison.OrdinalIgnoreCase))
            {
                TrySend(TftpPacket.ErrorPacket(new TftpErrorPacket(4, "Only octet mode is supported")), client);
                continue;
            }

            TftpTransfer transfer;
            try
            {
                transfer = new TftpTransfer(filename, opcode == TftpPacket.ReadRequest, (IPEndPoint)client, _localEndPoint.Address);
            }
            catch (SocketException ex)
            {
                TrySend(TftpPacket.ErrorPacket(new TftpErrorPacket(0, ex.Message)), client);
                continue;
            }
            try
            {
                (opcode == TftpPacket.ReadRequest ? OnReadRequest : OnWriteRequest)?.Invoke(transfer, client);
            }
            catch (Exception ex)
            {
                // A handler that fails (say, the file could not be opened) refuses the request.
                transfer.Cancel(new TftpErrorPacket(0, ex.Message));
            }
        }
    }

    private void TrySend(byte[] packet, EndPoint client)
    {
        try
        {
            _socket!.SendTo(packet, client);
        }
        catch (SocketException)
        {
            // The requester gets no answer and runs out its retries.
        }
    }

    /// <summary>Stops listening; transfers already running finish on their own ports.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _socket?.Close();
    }
}
