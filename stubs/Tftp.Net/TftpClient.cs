// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
using System.Net;

namespace Tftp.Net;

/// <summary>
/// Makes transfers to one TFTP server. Each transfer opens its own UDP socket when started, sends
/// its request to the server's port and then talks to the port the server answered from.
/// </summary>
public class TftpClient
{
    private readonly IPEndPoint _remoteEndPoint;
    private readonly IPEndPoint? _localEndPoint;

    public TftpClient(IPAddress ip, int port)
        : this(new IPEndPoint(ip, port), null)
    {
    }

    /// <param name="remoteEndPoint">The server's address and TFTP port.</param>
    /// <param name="localEndPoint">The local endpoint each transfer binds to; null binds to any address and a free port.</param>
    public TftpClient(IPEndPoint remoteEndPoint, IPEndPoint? localEndPoint)
    {
        _remoteEndPoint = remoteEndPoint;
        _localEndPoint = localEndPoint;
    }

    /// <summary>A read request (RRQ): the server's file is written into the stream given to Start.</summary>
    public ITftpTransfer Download(string filename) => new TftpTransfer(filename, upload: false, _remoteEndPoint, _localEndPoint);

    /// <summary>A write request (WRQ): the stream given to Start is sent as the server's file.</summary>
    public ITftpTransfer Upload(string filename) => new TftpTransfer(filename, upload: true, _remoteEndPoint, _localEndPoint);
}
