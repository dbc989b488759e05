// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
namespace Tftp.Net;

/// <summary>
/// Why a transfer failed: either the peer's ERROR packet (<see cref="TftpErrorPacket"/>) or a
/// local/network failure (<see cref="NetworkError"/>).
/// </summary>
public abstract class TftpTransferError
{
}

/// <summary>
/// An RFC 1350 ERROR packet. Received ones carry the peer's code and text unchanged.
/// </summary>
public class TftpErrorPacket : TftpTransferError
{
    /// <summary>RFC 1350 error code 2.</summary>
    public static TftpErrorPacket AccessViolation { get; } = new(2, "Access violation");

    /// <summary>RFC 1350 error code 6.</summary>
    public static TftpErrorPacket FileAlreadyExists { get; } = new(6, "File already exists");

    public ushort ErrorCode { get; }

    public string ErrorMessage { get; }

    public TftpErrorPacket(ushort errorCode, string errorMessage)
    {
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
    }

    public override string ToString() => $"TFTP error {ErrorCode}: {ErrorMessage}";
}

/// <summary>
/// A failure on this side: the socket failed, the stream failed, or the peer stopped answering
/// (then <see cref="Exception"/> is a <see cref="TimeoutException"/>).
/// </summary>
public class NetworkError : TftpTransferError
{
    public Exception Exception { get; }

    public NetworkError(Exception exception)
    {
        Exception = exception;
    }

    public override string ToString() => $"Network error: {Exception.Message}";
}
