// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
using System.Net;

namespace Tftp.Net;

/// <summary>Only octet (binary) transfers are supported; bytes pass unchanged.</summary>
public enum TftpTransferMode
{
    octet
}

public delegate void TftpEventHandler(ITftpTransfer transfer);

public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);

public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);

/// <summary>
/// One file moving over TFTP. Events fire on the transfer's own background thread; after
/// OnFinished or OnError nothing more fires, and nothing fires after Dispose or Cancel.
/// </summary>
public interface ITftpTransfer : IDisposable
{
    /// <summary>After each acknowledged block, with the bytes moved so far.</summary>
    event TftpProgressHandler OnProgress;

    /// <summary>After the last block has been acknowledged.</summary>
    event TftpEventHandler OnFinished;

    /// <summary>On the peer's ERROR packet, a timeout after <see cref="RetryCount"/> retries, or a local failure.</summary>
    event TftpErrorHandler OnError;

    string Filename { get; }

    TftpTransferMode TransferMode { get; set; }

    /// <summary>How many times the last packet is sent again when no answer comes; 3 unless set.</summary>
    int RetryCount { get; set; }

    /// <summary>How long to wait for an answer before sending again; 5 seconds unless set.</summary>
    TimeSpan RetryTimeout { get; set; }

    /// <summary>
    /// Starts moving the file: a download or a server-side write request writes into
    /// <paramref name="data"/>, an upload or a server-side read request reads from it.
    /// Returns at once; the transfer runs on a background thread.
    /// </summary>
    void Start(Stream data);

    /// <summary>Sends <paramref name="reason"/> to the peer as an ERROR packet and ends the transfer.</summary>
    void Cancel(TftpErrorPacket reason);
}
