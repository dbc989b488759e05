// Stands in for the Tftp.Net package here; it is not that package. Written from how MotionHost calls it.
namespace Tftp.Net;

public class TftpTransferProgress
{
    public long TransferredBytes { get; }

    internal TftpTransferProgress(long transferredBytes)
    {
        TransferredBytes = transferredBytes;
    }

    public override string ToString() => $"{TransferredBytes} bytes transferred";
}
