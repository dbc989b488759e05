// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
using System.Net;
using System.Net.Sockets;

namespace Tftp.Net;

/// <summary>
/// One RFC 1350 transfer on its own UDP socket, for the client and the server alike. The side
/// that sends the file's blocks waits for each block's ACK; the other side ACKs each DATA block.
/// A block shorter than 512 bytes (possibly empty) ends the file. The last packet sent is sent
/// again after <see cref="RetryTimeout"/> with no answer, up to <see cref="RetryCount"/> times.
/// </summary>
internal sealed class TftpTransfer : ITftpTransfer
{
    private readonly bool _sendsBlocks;
    private readonly bool _isClient;
    private readonly IPEndPoint? _localEndPoint;
    private readonly bool _ownsStream;
    private readonly byte[] _buffer = new byte[TftpPacket.MaxPacketSize];
    private EndPoint _remote;
    private bool _remoteKnown;
    private Socket? _socket;
    private Stream? _stream;
    private byte[]? _lastAck;
    private int _started;
    private volatile bool _disposed;

    public event TftpProgressHandler? OnProgress;
    public event TftpEventHandler? OnFinished;
    public event TftpErrorHandler? OnError;

    public string Filename { get; }
    public TftpTransferMode TransferMode { get; set; } = TftpTransferMode.octet;
    public int RetryCount { get; set; } = 3;
    public TimeSpan RetryTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Client side: the request goes to <paramref name="server"/>'s port, and the transfer then
    /// talks to the port the first answer came from. <paramref name="localEndPoint"/> null binds
    /// to any address and a free port. The caller keeps the stream.
    /// </summary>
    internal TftpTransfer(string filename, bool upload, IPEndPoint server, IPEndPoint? localEndPoint)
    {
        Filename = filename;
        _sendsBlocks = upload;
        _isClient = true;
        _remote = server;
        _localEndPoint = localEndPoint;
    }

    /// <summary>
    /// Server side: answers <paramref name="client"/> from a new port on
    /// <paramref name="localAddress"/>. The transfer closes the stream when it ends, since
    /// nobody else holds the transfer.
    /// </summary>
    internal TftpTransfer(string filename, bool readRequest, IPEndPoint client, IPAddress localAddress)
    {
        Filename = filename;
        _sendsBlocks = readRequest;
        _isClient = false;
        _remote = client;
        _remoteKnown = true;
        _ownsStream = true;
        _socket = OpenSocket(new IPEndPoint(localAddress, 0));
    }

    public void Start(Stream data)
    {
        ArgumentNullException.ThrowIfNull(data);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("The transfer has already been started.");
        _stream = data;
        new Thread(Run) { IsBackground = true, Name = "TFTP " + Filename }.Start();
    }

    public void Cancel(TftpErrorPacket reason)
    {
        if (_disposed)
            return;
        try
        {
            _socket ??= OpenSocket(_localEndPoint ?? AnyEndPoint());
            _socket.SendTo(TftpPacket.ErrorPacket(reason), _remote);
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Closing wakes the transfer thread out of its receive; it then ends without events.
        _socket?.Close();
    }

    private void Run()
    {
        TftpTransferError? error;
        try
        {
            try
            {
                _socket ??= OpenSocket(_localEndPoint ?? AnyEndPoint());
                error = _sendsBlocks ? SendBlocks() : ReceiveBlocks();
            }
            catch (Exception ex) when (!_disposed)
            {
                error = new NetworkError(ex);
                // Tell the peer, so it does not wait out its own retries.
                TrySend(TftpPacket.ErrorPacket(new TftpErrorPacket(0, ex.Message)));
            }
            catch
            {
                // Disposed or cancelled while running: ends quietly.
                return;
            }

            if (_ownsStream)
                _stream?.Dispose();
            if (_disposed)
                return;
            if (error is not null)
            {
                OnError?.Invoke(this, error);
                return;
            }
            OnFinished?.Invoke(this);
            if (!_sendsBlocks)
                Dally();
        }
        finally
        {
            _socket?.Close();
            if (_ownsStream)
                _stream?.Dispose();
        }
    }

    /// <summary>Sends the file block by block; null when the last block was acknowledged.</summary>
    private TftpTransferError? SendBlocks()
    {
        var data = new byte[TftpPacket.BlockSize];
        long transferred = 0;
        ushort block;
        // Bytes in the DATA packet waiting for its ACK; -1 while a client's WRQ waits for ACK 0.
        int count;
        byte[] packet;
        if (_isClient)
        {
            block = 0;
            count = -1;
            packet = TftpPacket.Request(TftpPacket.WriteRequest, Filename, TransferMode.ToString());
        }
        else
        {
            block = 1;
            count = ReadBlock(data);
            packet = TftpPacket.DataPacket(block, data, count);
        }
        Send(packet);

        var retries = 0;
        var deadline = Deadline();
        while (true)
        {
            var length = Receive(deadline);
            if (length < 0)
            {
                if (++retries > RetryCount)
                    return NoAnswer();
                Send(packet);
                deadline = Deadline();
                continue;
            }
            var opcode = TftpPacket.Opcode(_buffer);
            if (opcode == TftpPacket.Error)
                return TftpPacket.ParseError(_buffer, length);
            // A repeated ACK of an earlier block is not answered, so no block is sent twice
            // because of it.
            if (opcode != TftpPacket.Ack || TftpPacket.Block(_buffer) != block)
                continue;

            if (count >= 0)
            {
                transferred += count;
                OnProgress?.Invoke(this, new TftpTransferProgress(transferred));
                if (count < TftpPacket.BlockSize)
                    return null;
            }
            count = ReadBlock(data);
            block = unchecked((ushort)(block + 1));
            packet = TftpPacket.DataPacket(block, data, count);
            Send(packet);
            retries = 0;
            deadline = Deadline();
        }
    }

    /// <summary>Receives the file block by block; null when the last block was acknowledged.</summary>
    private TftpTransferError? ReceiveBlocks()
    {
        long transferred = 0;
        ushort expected = 1;
        var packet = _isClient
            ? TftpPacket.Request(TftpPacket.ReadRequest, Filename, TransferMode.ToString())
            : TftpPacket.AckPacket(0);
        Send(packet);

        var retries = 0;
        var deadline = Deadline();
        while (true)
        {
            var length = Receive(deadline);
            if (length < 0)
            {
                if (++retries > RetryCount)
                    return NoAnswer();
                Send(packet);
                deadline = Deadline();
                continue;
            }
            var opcode = TftpPacket.Opcode(_buffer);
            if (opcode == TftpPacket.Error)
                return TftpPacket.ParseError(_buffer, length);
            if (opcode != TftpPacket.Data)
                continue;

            var block = TftpPacket.Block(_buffer);
            if (block == expected)
            {
                var count = length - 4;
                _stream!.Write(_buffer, 4, count);
                transferred += count;
                var last = count < TftpPacket.BlockSize;
                // A server closes the file before its last ACK, so the file is complete on disk
                // by the time the client hears that the upload succeeded.
                if (last && _ownsStream)
                    _stream.Dispose();
                packet = TftpPacket.AckPacket(block);
                Send(packet);
                OnProgress?.Invoke(this, new TftpTransferProgress(transferred));
                if (last)
                {
                    _lastAck = packet;
                    return null;
                }
                expected = unchecked((ushort)(expected + 1));
                retries = 0;
                deadline = Deadline();
            }
            else if (transferred > 0 && block == unchecked((ushort)(expected - 1)))
            {
                // The sender missed our ACK and sent the block again.
                Send(packet);
            }
        }
    }

    /// <summary>
    /// After the last ACK, stays one retry period to ACK the last block again in case the sender
    /// missed that ACK and repeats the block.
    /// </summary>
    private void Dally()
    {
        var last = TftpPacket.Block(_lastAck!);
        var deadline = Deadline();
        try
        {
            while (!_disposed)
            {
                var length = Receive(deadline);
                if (length < 0)
                    return;
                if (TftpPacket.Opcode(_buffer) == TftpPacket.Data && TftpPacket.Block(_buffer) == last)
                    Send(_lastAck!);
            }
        }
        catch
        {
            // The transfer is already finished; nothing is left to report.
        }
    }

    /// <summary>
    /// Waits for the next packet of at least 4 bytes from the peer; -1 at the deadline. A client
    /// takes the first answer's endpoint as the peer; packets from any other endpoint get
    /// error 5 and are dropped.
    /// </summary>
    private int Receive(long deadline)
    {
        while (true)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
                return -1;
            _socket!.ReceiveTimeout = (int)Math.Min(remaining, int.MaxValue);
            EndPoint from = new IPEndPoint(
                _socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int length;
            try
            {
                length = _socket.ReceiveFrom(_buffer, ref from);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                return -1;
            }
            if (!_remoteKnown)
            {
                _remote = from;
                _remoteKnown = true;
            }
            else if (!from.Equals(_remote))
            {
                _socket.SendTo(TftpPacket.ErrorPacket(new TftpErrorPacket(5, "Unknown transfer ID")), from);
                continue;
            }
            if (length >= 4)
                return length;
        }
    }

    private int ReadBlock(byte[] data) => _stream!.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);

    private void Send(byte[] packet) => _socket!.SendTo(packet, _remote);

    private void TrySend(byte[] packet)
    {
        try
        {
            Send(packet);
        }
        catch
        {
            // The transfer has failed already; a lost error packet only costs the peer its retries.
        }
    }

    private long Deadline() => Environment.TickCount64 + (long)RetryTimeout.TotalMilliseconds;

    private NetworkError NoAnswer() => new(new TimeoutException(
        $"No answer from {_remote} for {Filename} after {RetryCount} retries of {RetryTimeout.TotalSeconds:0.#} s"));

    /// <summary>Any address of the peer's family, and a free port.</summary>
    private IPEndPoint AnyEndPoint() =>
        new(_remote.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

    private static Socket OpenSocket(IPEndPoint local)
    {
        var socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(local);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        return socket;
    }
}
