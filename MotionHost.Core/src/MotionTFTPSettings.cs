/*
 * Reads and writes a device's JSON settings files over TFTP and keeps each file's content as a
 * text property. Read downloads seven files and Write uploads six, in a fixed order, inside one
 * TftpGate session with each file passed through RunTransfer. Each file is transferred
 * synchronously: ReadFile or WriteFile starts the transfer and blocks on an AutoResetEvent that
 * the finish or error callback sets. A TftpStallWatchdog ends a stalled wait. Callbacks pass
 * results back through shared fields that each file resets first, and the waiting thread throws
 * any exception they recorded.
 */
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Tftp.Net;
using static MotionHost.Core.Helpers.RuntimeHelper;

namespace MotionHost.Core
{
    /// <summary>
    /// 平台设置类
    /// </summary>
    public class MotionTFTPSettings:IDisposable
    {

        private string _iPAddress;
        private readonly int _tftpPort;
        private TftpClient _client;
        /// <summary>
        /// The current download. The read callback uses its Filename to pick the property that
        /// receives the text.
        /// </summary>
        private ITftpTransfer _transfer;
        /// <summary>
        /// Buffer for the current file, replaced per file and disposed when Read or Write ends.
        /// </summary>
        private Stream _stream;
        /// <summary>
        /// Set by a callback and thrown by the waiting thread once the event is signalled.
        /// </summary>
        private Exception _exception;

        /// <summary>
        /// Raw device error of the last failure, used by TryReadOptionalFile to tell a missing file
        /// from other faults.
        /// </summary>
        private TftpTransferError _lastError;
        /// <summary>
        /// Only picks the read or write label in the error log.
        /// </summary>
        private bool _isWriting;
        private string _currentFileName;

        /// <summary>
        /// 参数元数据文件名。设备上可能没有该文件，读取时作为可选文件处理。
        /// </summary>
        public const string ParasMetaFileName = "ParasMeta.json";

        /// <summary>
        /// 通用设置内容文本
        /// </summary>
        public string GeneralParasText { get; set; } = "";

        /// <summary>
        /// 硬件内容文本
        /// </summary>
        public string HardwareText { get; set; } = "";

        /// <summary>
        /// IP内容文本
        /// </summary>
        public string IPAddressText { get; set; } = "";

        /// <summary>
        /// 进给内容文本
        /// </summary>
        public string WashoutText { get; set; } = "";

        /// <summary>
        /// 绝对定位内容文本
        /// </summary>
        public string HomePulseText { get; set; } = "";

        /// <summary>
        /// 许可证内容文本
        /// </summary>
        public string LicenseText { get; set; } = "";

        /// <summary>
        /// 参数元数据文本（见 <see cref="ParasMetaFileName"/>）；设备上没有元数据文件时此字段保持不变。
        /// </summary>
        public string ParasMetaText { get; set; } = "";

        /// <summary>
        /// 传输完成事件
        /// </summary>
        private AutoResetEvent _transferFinishedEvent= new AutoResetEvent(false);

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="iPAddress">IP地址</param>
        /// <param name="tftpPort">Ftp端口,要为69</param>
        public MotionTFTPSettings(string iPAddress,int tftpPort)
        {
            // The address is only stored here. It is parsed in each Read or Write, where an
            // invalid one throws.
            _iPAddress = iPAddress;
            _tftpPort = tftpPort;

        }

        /// <summary>
        /// 读取所有设置
        /// </summary>
        public void Read()
        {
            // Clearing shared state first keeps an error left from an earlier call from surfacing
            // in this one.
            _exception = null;
            _lastError = null;
            _isWriting = false;

            // 整个读取过程独占 TFTP 会话
            using var tftp = TftpGate.Enter(_iPAddress, "read settings");
            // A new client per Read, dropped when it ends.
            _client = new TftpClient(IPAddress.Parse(_iPAddress), _tftpPort);
            try
            {
                // Required files go through ReadFile, which throws on failure. ParasMeta.json goes
                // last through TryReadOptionalFile, which catches its own failures.
                tftp.RunTransfer(() => ReadFile(_client, "GeneralParas.json"));
                tftp.RunTransfer(() => ReadFile(_client, "Hardware.json"));
                tftp.RunTransfer(() => ReadFile(_client, "IPAddress.json"));
                tftp.RunTransfer(() => ReadFile(_client, "Washout.json"));
                tftp.RunTransfer(() => ReadFile(_client, "HomePulse.json"));
                tftp.RunTransfer(() => ReadFile(_client, "License.json"));
                tftp.RunTransfer(() => TryReadOptionalFile(_client, ParasMetaFileName));
            }
            finally
            {
                // Only the last file's buffer is left to dispose, because ReadFile has already
                // disposed each transfer.
                _stream?.Dispose();
                _stream = null;
                _client = null;
            }
        }

        private void ReadFile(TftpClient client, string fileName, Action<ITftpTransfer> configure = null)
        {
            _exception = null;
            _lastError = null;
            // Resetting drops a signal left by an earlier file, so the wait below ends only for
            // this transfer or a stall.
            _transferFinishedEvent.Reset();
            _currentFileName = fileName;
            _transfer = TftpBinaryTransfer.DownloadBinary(client, fileName);

            // configure runs before Start, so a caller can change retry settings for this file.
            configure?.Invoke(_transfer);

            _transfer.OnFinished += Transfer_OnReadFinished;
            _transfer.OnError += Transfer_OnError;
            _stream?.Dispose();
            _stream = new MemoryStream();

            try
            {
                using var watchdog = new TftpStallWatchdog(_transfer);
                _transfer.Start(_stream);
                // A stall is recorded through Transfer_OnError, so it reaches the caller like a
                // device error.
                if (!watchdog.Wait(_transferFinishedEvent))
                {
                    Transfer_OnError(_transfer, watchdog.BuildStallError());
                }
                // Callback failures are thrown here, on the calling thread.
                if (_exception != null) throw _exception;
            }
            finally
            {
                // Handlers come off before disposal so this transfer stops writing into the shared
                // fields used by the next file.
                _transfer.OnFinished -= Transfer_OnReadFinished;
                _transfer.OnError -= Transfer_OnError;
                _transfer.Dispose();
            }
        }

        /// <summary>
        /// 读取可选设置文件。设备上没有该文件时只记录信息；其它故障记录警告。
        /// </summary>
        private bool TryReadOptionalFile(TftpClient client, string fileName)
        {
            try
            {
                // One retry with a one-second timeout keeps a device that does not answer for this
                // file from holding Read up.
                ReadFile(client, fileName, transfer =>
                {
                    transfer.RetryCount = 1;
                    transfer.RetryTimeout = TimeSpan.FromSeconds(1);
                });
                return true;
            }
            catch (Exception ex)
            {
                // _lastError was set by Transfer_OnError before the exception was thrown.
                // ParasMetaText keeps its old value on any failure.
                var deviceClassified = DeviceTftpError.From(_lastError);
                if (deviceClassified.IsBenignMissingFile)
                {
                    Log.Information(
                        "Optional settings file {File} is not provided by the device (FileNotFound)",
                        fileName);
                }
                else
                {
                    Log.Warning(
                        ex,
                        "Optional settings file {File} could not be read (kind={Kind}, device said: {Error})",
                        fileName,
                        deviceClassified.Kind,
                        deviceClassified.DeviceText);
                }
                return false;
            }
            finally
            {
                // Cleared so this failure is not seen by a later transfer.
                _exception = null;
                _lastError = null;
            }
        }

        /// <summary>
        /// Runs on the transfer's callback thread, or on the waiting thread for a stall. It
        /// records, logs and signals, leaving the throw to ReadFile or WriteFile.
        /// </summary>
        private void Transfer_OnError(ITftpTransfer tftpTransfer, TftpTransferError error)
        {
            _lastError = error;
            DeviceTftpError deviceClassified = DeviceTftpError.From(error);
            _exception = new ApplicationException(BuildErrorMessage(deviceClassified));
            Log.Error(
                "TFTP transfer failed on {File} ({Operation}) — kind={Kind}, device said: {DeviceError}",
                _currentFileName,
                _isWriting ? "write" : "read",
                deviceClassified.Kind,
                deviceClassified.DeviceText);
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// 把设备报出的故障归类为对用户有意义的提示，并附上设备原话。
        /// </summary>
        private string BuildErrorMessage(DeviceTftpError deviceError)
        {
            // Unknown and unlisted kinds share the unknown-error key.
            string resKey;
            switch (deviceError.Kind)
            {
                case DeviceTftpErrorKind.FileNotFound: resKey = "LangResSettingsFileNotFound"; break;
                case DeviceTftpErrorKind.InvalidName: resKey = "LangResTftpInvalidFileName"; break;
                case DeviceTftpErrorKind.FileLocked: resKey = "LangResTftpFileLocked"; break;
                case DeviceTftpErrorKind.TooManyOpenFiles: resKey = "LangResTftpTooManyOpenFiles"; break;
                case DeviceTftpErrorKind.StorageFault: resKey = "LangResTftpStorageFault"; break;
                case DeviceTftpErrorKind.AccessViolation: resKey = "LangResAccessViolation"; break;
                case DeviceTftpErrorKind.Network: resKey = "LangResTFTPCommunicationFailed"; break;
                case DeviceTftpErrorKind.DeviceBusy: resKey = "LangResTftpDeviceBusy"; break;
                case DeviceTftpErrorKind.DiskFull: resKey = "LangResTftpDiskFull"; break;
                case DeviceTftpErrorKind.OutOfMemory: resKey = "LangResTftpDeviceOutOfMemory"; break;
                case DeviceTftpErrorKind.IncompleteTransfer: resKey = "LangResTftpIncompleteTransfer"; break;
                case DeviceTftpErrorKind.PlatformInMotion: resKey = "LangResTftpWriteDeniedInMotion"; break;
                case DeviceTftpErrorKind.Unknown: resKey = "LangResUnknownError"; break;
                default: resKey = "LangResUnknownError"; break;
            }

            // Without a resource provider the key is the text. {fileName} becomes the file being
            // transferred, for example Washout.json, and a device message adds a second line with
            // DeviceText.
            string msg = ((ResourcesProvider.GetResource?.Invoke(resKey) as string) ?? resKey)
                .Replace("{fileName}", _currentFileName ?? string.Empty);

            if (deviceError.RawMessage != null)
            {
                string detailKey = (ResourcesProvider.GetResource?.Invoke("LangResTftpDeviceSaid") as string) ?? "设备返回: {detail}";
                return msg + Environment.NewLine + detailKey.Replace("{detail}", deviceError.DeviceText);
            }
            return msg;
        }
        /// <summary>
        /// 传输完成事件
        /// </summary>
        /// <param name="tftpTransfer"></param>
        private void Transfer_OnReadFinished(ITftpTransfer tftpTransfer)
        {
            // The guards still signal, so the waiting thread wakes and throws instead of waiting
            // for the watchdog.
            if (_stream == null) { _exception = new NullReferenceException("_stream is null"); _transferFinishedEvent.Set(); return; }
            if (_transfer == null) { _exception = new NullReferenceException("_transfer is null"); _transferFinishedEvent.Set(); return; }

            try
            {
                string deviceText = ReadStreamAsText(_stream);

                // A file name not listed here is decoded but stored nowhere.
                switch (_transfer.Filename)
                {
                    case "GeneralParas.json":
                        GeneralParasText = deviceText;
                        break;
                    case "IPAddress.json":
                        IPAddressText = deviceText;
                        break;
                    case "Hardware.json":
                        HardwareText = deviceText;
                        break;
                    case "Washout.json":
                        WashoutText = deviceText;
                        break;
                    case "HomePulse.json":
                        HomePulseText = deviceText;
                        break;
                    case "License.json":
                        LicenseText = deviceText;
                        break;
                    case ParasMetaFileName:
                        ParasMetaText = deviceText;
                        break;
                }
            }
            catch (Exception ex)
            {
                _exception = ex;
            }
            finally
            {
                // Setting the event in finally means a decoding error still ends the wait and is
                // thrown by ReadFile.
                _transferFinishedEvent.Set();
            }
        }

        private static string ReadStreamAsText(Stream stream)
        {
            // Rewound because the download leaves the position at the end. A byte-order mark, if
            // present, picks the encoding and is dropped from the text, and leaveOpen keeps
            // _stream for later disposal.
            stream.Position = 0;
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// 写入所有设置
        /// </summary>
        public void Write()
        {
            // Any failure during Write is labelled as a write in the log.
            _exception = null;
            _lastError = null;
            _isWriting = true;

            using var tftp = TftpGate.Enter(_iPAddress, "write settings");
            _client = new TftpClient(IPAddress.Parse(_iPAddress), _tftpPort);
            try
            {
                // ParasMeta.json is read but never written. Properties still at their empty
                // default are uploaded as empty files.
                tftp.RunTransfer(() => WriteFile(_client, "GeneralParas.json"));
                tftp.RunTransfer(() => WriteFile(_client, "Hardware.json"));
                tftp.RunTransfer(() => WriteFile(_client, "IPAddress.json"));
                tftp.RunTransfer(() => WriteFile(_client, "Washout.json"));
                tftp.RunTransfer(() => WriteFile(_client, "HomePulse.json"));
                tftp.RunTransfer(() => WriteFile(_client, "License.json"));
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
            _currentFileName = filename;
            _exception = null;
            _lastError = null;
            _transferFinishedEvent.Reset();
            var transfer = TftpBinaryTransfer.UploadBinary(client, filename);
            // Uploads set three retries, while required reads keep the transfer's default.
            transfer.RetryCount = 3;
            transfer.OnFinished += Transfer_OnWriteFinished;
            transfer.OnError += Transfer_OnError;

            // A name with no matching property uploads an empty file.
            string deviceSettingsJson = filename switch
            {
                "GeneralParas.json" => GeneralParasText,
                "Hardware.json" => HardwareText,
                "IPAddress.json" => IPAddressText,
                "Washout.json" => WashoutText,
                "HomePulse.json" => HomePulseText,
                "License.json" => LicenseText,
                _ => string.Empty
            };
            _stream?.Dispose();
            // Encoded without a byte-order mark, so the first byte sent is the first character of
            // the text.
            _stream = new MemoryStream(Utf8NoBom.GetBytes(deviceSettingsJson));

            try
            {
                using var watchdog = new TftpStallWatchdog(transfer);
                transfer.Start(_stream);
                if (!watchdog.Wait(_transferFinishedEvent))
                {
                    Transfer_OnError(transfer, watchdog.BuildStallError());
                }
                // A write succeeds only when no callback recorded an exception before the event
                // was set.
                if (_exception != null) throw _exception;
            }
            finally
            {
                transfer.OnFinished -= Transfer_OnWriteFinished;
                transfer.OnError -= Transfer_OnError;
                transfer.Dispose();
            }
        }

        /// <summary>
        /// Signalling is enough: _exception stays null, so WriteFile returns normally.
        /// </summary>
        private void Transfer_OnWriteFinished(ITftpTransfer transfer)
        {
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// After Dispose the wait event is gone, so Read and Write throw ObjectDisposedException
        /// when they reset it.
        /// </summary>
        public void Dispose()
        {
            _transfer?.Dispose();
            _stream?.Dispose();
            _transferFinishedEvent.Dispose();
        }

        /// <summary>
        /// 写入设备的文件使用不带 BOM 的 UTF-8 编码。
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
