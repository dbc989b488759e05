/*
 * Copies six JSON configuration files between this host and a TFTP server: Read downloads them
 * into the string properties, and Write uploads those strings. Files go one at a time. ReadFile or
 * WriteFile starts a transfer on a MemoryStream, then blocks on _transferFinishedEvent until the
 * transfer's finished or error handler signals it. The handlers pass results back through the
 * shared _stream, _transfer and _exception fields. A failure on any file is thrown to the caller
 * and the remaining files are skipped, so properties filled before the failure keep their new
 * text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Tftp.Net;

namespace MotionHost.Core
{
    public class TftpSettings : IDisposable
    {
        /// <summary>
        /// Parsed with IPAddress.Parse at the start of each Read and Write, so a malformed address
        /// throws there rather than in the constructor.
        /// </summary>
        private string _iPAddress;
        private readonly int _tftpPort;

        // TFTP client/transfer
        private TftpClient? _client;
        private ITftpTransfer? _transfer;
        private Stream? _stream;
        private Exception? _exception;
        private string? _currentFileName;

        public string GeneralParasText { get; set; } = "";
        public string HardwareText { get; set; } = "";
        public string IPAddressText { get; set; } = "";
        public string WashoutText { get; set; } = "";
        public string HomePulseText { get; set; } = "";
        public string LicenseText { get; set; } = "";

        /// <summary>
        /// An AutoResetEvent releases one WaitOne per Set and then resets itself, so every transfer
        /// needs exactly one signal from either its finished handler or its error handler.
        /// </summary>
        private AutoResetEvent _transferFinishedEvent = new AutoResetEvent(false);

        public TftpSettings(string iPAddress, int tftpPort)
        {
            _iPAddress = iPAddress;
            _tftpPort = tftpPort;
        }

        public void Read()
        {
            // Reset only at the start of Read and Write, not between files; a failure still ends
            // the sequence because ReadFile throws it.
            _exception = null;
            _client = new TftpClient(IPAddress.Parse(_iPAddress), _tftpPort);

            try
            {
                ReadFile(_client, "GeneralParas.json");
                ReadFile(_client, "Hardware.json");
                ReadFile(_client, "IPAddress.json");
                ReadFile(_client, "Washout.json");
                ReadFile(_client, "HomePulse.json");
                ReadFile(_client, "License.json");
            }
            finally
            {
                _stream?.Dispose();
                _stream = null;
                _client = null;
            }
        }

        private void ReadFile(TftpClient client, string fileName)
        {
            _currentFileName = fileName;
            _transfer = client.Download(fileName);
            // Handlers are attached before Start so that a completion or error raised during the
            // transfer reaches them.
            _transfer.OnFinished += Transfer_OnReadFinished;
            _transfer.OnError += Transfer_OnError;

            _stream?.Dispose();
            _stream = new MemoryStream();

            try
            {
                _transfer.Start(_stream);
                // Returns only after a handler calls Set. The handler's exception is then rethrown
                // on this thread, and the finally block still detaches the handlers so that later
                // events from this transfer cannot signal the next file's wait.
                _transferFinishedEvent.WaitOne();
                if (_exception != null)
                {
                    throw _exception;
                }
            }
            finally
            {
                _transfer.OnFinished -= Transfer_OnReadFinished;
                _transfer.OnError -= Transfer_OnError;
                _transfer.Dispose();
            }
        }

        private void Transfer_OnError(ITftpTransfer tftpTransfer, TftpTransferError error)
        {
            _exception = new ApplicationException("Transfer failed: " + _currentFileName + " " + error);
            _transferFinishedEvent.Set();
        }

        private void Transfer_OnReadFinished(ITftpTransfer tftpTransfer)
        {
            if (_stream == null)
            {
                _exception = new NullReferenceException("_stream is null");
                _transferFinishedEvent.Set();
                return;
            }

            if (_transfer == null)
            {
                _exception = new NullReferenceException("_transfer is null");
                _transferFinishedEvent.Set();
                return;
            }

            try
            {
                // Use overload that leaves the stream open so it can be reused/disposed when appropriate
                string content = ReadStreamAsText(_stream);

                // File names outside the six cases are ignored and leave every property unchanged.
                switch (_transfer.Filename)
                {
                    case "GeneralParas.json":
                        this.GeneralParasText = content;
                        break;
                    case "IPAddress.json":
                        this.IPAddressText = content;
                        break;
                    case "Hardware.json":
                        this.HardwareText = content;
                        break;
                    case "Washout.json":
                        this.WashoutText = content;
                        break;
                    case "HomePulse.json":
                        this.HomePulseText = content;
                        break;
                    case "License.json":
                        this.LicenseText = content;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Stored instead of thrown so that the event below is still set; ReadFile rethrows
                // it.
                _exception = ex;
            }

            _transferFinishedEvent.Set();
        }

        // Ensure stream is positioned at start and read as UTF-8 text
        private static string ReadStreamAsText(Stream stream)
        {
            // The download leaves the position at the end of the written data, so without this
            // rewind ReadToEnd would return an empty string.
            stream.Position = 0;
            // leaveOpen keeps _stream open so ReadFile or Read can dispose it later; a byte order
            // mark, if present, overrides the UTF-8 default.
            using (var sr = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
            {
                return sr.ReadToEnd();
            }
        }

        public void Write()
        {
            _exception = null;
            _client = new TftpClient(IPAddress.Parse(_iPAddress), _tftpPort);

            try
            {
                WriteFile(_client, "GeneralParas.json");
                WriteFile(_client, "Hardware.json");
                WriteFile(_client, "IPAddress.json");
                WriteFile(_client, "Washout.json");
                WriteFile(_client, "HomePulse.json");
                WriteFile(_client, "License.json");
            }
            finally
            {
                _stream?.Dispose();
                _stream = null;
                _client = null;
            }
        }

        private void WriteFile(TftpClient client, string filename)
        {
            // Kept in a local variable, so _transfer stays whatever the last Read left there.
            var transfer = client.Upload(filename);
            transfer.OnFinished += Transfer_OnWriteFinished;
            transfer.OnError += Transfer_OnError;

            string data;
            switch (filename)
            {
                case "GeneralParas.json":
                    data = GeneralParasText;
                    break;
                case "Hardware.json":
                    data = HardwareText;
                    break;
                case "IPAddress.json":
                    data = IPAddressText;
                    break;
                case "Washout.json":
                    data = WashoutText;
                    break;
                case "HomePulse.json":
                    data = HomePulseText;
                    break;
                case "License.json":
                    data = LicenseText;
                    break;
                default:
                    data = string.Empty;
                    break;
            }

            _stream?.Dispose();
            // Encoding.Default is UTF-8 on .NET Core and later but the system ANSI code page on
            // .NET Framework, whereas downloads are decoded as UTF-8.
            _stream = new MemoryStream(Encoding.Default.GetBytes(data));

            try
            {
                transfer.Start(_stream);
                _transferFinishedEvent.WaitOne();
                if (_exception != null)
                {
                    throw _exception;
                }
            }
            finally
            {
                transfer.OnFinished -= Transfer_OnWriteFinished;
                transfer.OnError -= Transfer_OnError;
                transfer.Dispose();
            }
        }

        /// <summary>
        /// An upload produces no content to store, so this handler only wakes WriteFile.
        /// </summary>
        private void Transfer_OnWriteFinished(ITftpTransfer transfer)
        {
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// Once the event is disposed, a later Read or Write fails when it waits on or signals it.
        /// </summary>
        public void Dispose()
        {
            // Dispose managed resources
            _transfer?.Dispose();
            _stream?.Dispose();
            _transferFinishedEvent.Dispose();
        }
    }
}
