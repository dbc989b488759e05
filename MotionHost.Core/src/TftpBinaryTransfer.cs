/*
 * Extension methods that create TFTP downloads and uploads already switched to octet mode, so file
 * bytes travel unchanged rather than as netascii text.
 */
using Tftp.Net;

namespace MotionHost.Core
{
    /// <summary>
    /// Binary (octet) transfers for the device's TFTP channel.
    /// </summary>
    internal static class TftpBinaryTransfer
    {
        public static ITftpTransfer DownloadBinary(this TftpClient client, string fileName)
        {
            return client.Download(fileName).AsBinary();
        }

        public static ITftpTransfer UploadBinary(this TftpClient client, string fileName)
        {
            return client.Upload(fileName).AsBinary();
        }

        private static ITftpTransfer AsBinary(this ITftpTransfer transfer)
        {
            transfer.TransferMode = TftpTransferMode.octet;
            return transfer;
        }
    }
}
