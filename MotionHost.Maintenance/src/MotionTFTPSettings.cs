/*
 * Holds the device's JSON parameter files as strings and moves them over TFTP, one file at a time.
 * Read downloads a fixed list of required files and then the optional ones, and
 * Transfer_OnReadFinished stores each downloaded text in the property matching its file name.
 * Write uploads a fixed subset of those properties, encoded as UTF-8 without a BOM. ReadFile and
 * WriteFile start a single transfer, block on a shared AutoResetEvent that the finish or error
 * callbacks (or a detected stall) signal, and then rethrow any exception the callback left in
 * _exception. The per-file state lives in shared instance fields, so each method runs its files
 * strictly one after another inside one TftpGate session.
 */
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Tftp.Net;
using MotionHost.Core;

namespace MotionHost.Maintenance
{
    /// <summary>
    /// 平台参数文件的 TFTP 读取与写入：TFTP指定UDP端口，对端口发送任何数据，将返回一个新的端口
    /// 然后新的端口进行连续的TFTP服务器交互
    /// </summary>
    public class MotionTFTPSettings : IDisposable
    {
        /// <summary>
        /// Builds a default Model3D document as indented JSON, with TableFormMode set to -1 and
        /// every other field set to 0. It is static and does not assign Model3DText itself.
        /// </summary>
        public static string CreateDefaultModel3DText() =>
            new JsonObject
            {
                ["TableFormMode"] = -1,
                ["MotorFlange"] = 0,
                ["JointBaseType"] = 0,
                ["ModelScale"] = 0,
                ["TopTableScale"] = 0,
                ["BaseTableScale"] = 0,
                ["UpperJointScale"] = 0,
                ["LowerJointScale"] = 0,
                ["UpperAnnularOuterRatio"] = 0,
                ["UpperAnnularInnerRatio"] = 0,
                ["UpperAnnularThicknessRatio"] = 0,
                ["LowerAnnularOuterRatio"] = 0,
                ["LowerAnnularInnerRatio"] = 0,
                ["LowerAnnularThicknessRatio"] = 0,
                ["UpperHexLongRatio"] = 0,
                ["UpperHexShortRatio"] = 0,
                ["UpperHexHoleRatio"] = 0,
                ["UpperHexHoleCornerRatio"] = 0,
                ["LowerHexLongRatio"] = 0,
                ["LowerHexShortRatio"] = 0,
            }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        /// <summary>
        /// 云台基本设置文本（GeneralParas.json）
        /// </summary>
        public string GeneralParasText { get; set; } = "";

        /// <summary>
        /// 硬件相关设置文本（Hardware.json）
        /// </summary>
        public string HardwareText { get; set; } = "";

        /// <summary>
        /// 3D演示模型外观参数文本（Model3D.json）
        /// </summary>
        public string Model3DText { get; set; } = "";

        /// <summary>
        /// 计算机端IP地址文本（IPAddress.json）
        /// </summary>
        public string IPAddressText { get; set; } = "";

        /// <summary>
        /// Washout设置（Washout.json）
        /// </summary>
        public string WashoutText { get; set; } = "";

        /// <summary>
        /// HomePulse周期设置（HomePulse.json）
        /// </summary>
        public string HomePulseText { get; set; } = "";

        /// <summary>
        /// 产品序列号自动生成文本（License.json）
        /// </summary>
        public string LicenseText { get; set; } = "";

        /// <summary>
        /// 参数描述元数据 JSON 文本（ParasMeta.json，可选）
        /// </summary>
        public string ParasMetaText { get; set; } = "";

        /// <summary>
        /// 设备软硬件基础信息 JSON 文本（Info.json，只读，关于页展示用）
        /// </summary>
        public string InfoText { get; set; } = "";

        /// <summary>
        /// 故障码/预警码单条释义字典 JSON 文本（FaultCodes.json，可选）
        /// </summary>
        public string FaultCodesText { get; set; } = "";

        /// <summary>
        /// Filled from WarningCodes.json during Read through the optional path. If the device lacks
        /// the file, the property keeps its previous value.
        /// </summary>
        public string WarningCodesText { get; set; } = "";

        /// <summary>
        /// The address is kept as text and parsed with IPAddress.Parse on each Read or Write, so a
        /// malformed address throws there and not in the constructor.
        /// </summary>
        private string _iPAddress;
        private readonly int _tftpPort;

        /// <summary>
        /// 设备侧元数据文件名
        /// </summary>
        public const string ParasMetaFileName = "ParasMeta.json";

        /// <summary>
        /// 设备软硬件基础信息文件名
        /// </summary>
        public const string InfoFileName = "Info.json";

        /// <summary>
        /// 故障码/预警码单条释义文件名
        /// </summary>
        public const string FaultCodesFileName = "FaultCodes.json";

        /// <summary>
        /// The same constant serves as the requested file name and as the routing key in
        /// Transfer_OnReadFinished, so the two cannot drift apart.
        /// </summary>
        public const string WarningCodesFileName = "WarningCodes.json";

        /// <summary>
        /// 设备侧 3D 展示参数文件名（用于重置 / 导出的 OneWay 路径）
        /// </summary>
        public const string Model3DFileName = "Model3D.json";

        /// <summary>
        /// 指向远程主机的TFTP服务器
        /// </summary>
        private TftpClient? _client;

        /// <summary>
        /// May be null, since the constructor defaults it with null!. It is handed unchanged to
        /// every TftpClient this class creates.
        /// </summary>
        private readonly IPEndPoint? _localEndPoint;

        /// <summary>
        /// TFTP远程传输对象
        /// </summary>
        private ITftpTransfer? _transfer;

        /// <summary>
        /// 输入流
        /// </summary>
        private Stream? _stream;

        /// <summary>
        /// 传输中发生的异常
        /// </summary>
        private Exception? _exception;

        /// <summary>
        /// TFTP 传输最后一次失败结果
        /// </summary>
        private TftpTransferError? _lastError;

        /// <summary>
        /// 当前传输为写入
        /// </summary>
        private bool _isWriting;

        /// <summary>
        /// 当前文件名
        /// </summary>
        private string? _currentFileName;


        /// <summary>
        /// 等待TFTP传输结束
        /// </summary>
        private AutoResetEvent _transferFinishedEvent = new AutoResetEvent(false);

        /// <summary>
        /// 构造函数，指定IP地址和TFTP端口
        /// </summary>
        /// <param name="iPAddress">IP地址</param>
        /// <param name="tftpPort">TFTP端口</param>
        /// <param name="localEndPoint"></param>
        public MotionTFTPSettings(string iPAddress, int tftpPort, IPEndPoint localEndPoint = null!)
        {
            // The constructor only stores the settings; no network traffic happens until Read or
            // Write.
            _iPAddress = iPAddress;
            _tftpPort = tftpPort;
            _localEndPoint = localEndPoint;
        }

        /// <summary>
        /// 读取配置
        /// </summary>
        /// <exception cref="NullReferenceException"></exception>
        public void Read()
        {
            // _isWriting = false makes Transfer_OnError log failures during this call as "read".
            _exception = null;
            _lastError = null;
            _isWriting = false;

            // One gate session and one client cover the whole read sequence. Each file is run
            // through the gate's RunTransfer in turn.
            using var tftp = TftpGate.Enter(_iPAddress, "read settings");
            _client = new TftpClient(new IPEndPoint(IPAddress.Parse(_iPAddress), _tftpPort), _localEndPoint);

            try
            {
                // Required files use ReadFile, which throws on any failure. Files already read
                // keep their new text, and the files not yet read keep their old values.
                tftp.RunTransfer(() => ReadFile(_client, "GeneralParas.json"));
                tftp.RunTransfer(() => ReadFile(_client, "Hardware.json"));
                tftp.RunTransfer(() => ReadFile(_client, "IPAddress.json"));
                tftp.RunTransfer(() => ReadFile(_client, "Washout.json"));
                tftp.RunTransfer(() => ReadFile(_client, "HomePulse.json"));
                tftp.RunTransfer(() => ReadFile(_client, "License.json"));
                tftp.RunTransfer(() => ReadFile(_client, InfoFileName));
                // 可选文件 用非阻塞的 TryReadOptionalFile，空响应/缺失都不阻断主流程
                tftp.RunTransfer(() => TryReadOptionalFile(_client, Model3DFileName));
                tftp.RunTransfer(() => TryReadOptionalFile(_client, ParasMetaFileName));
                tftp.RunTransfer(() => TryReadOptionalFile(_client, FaultCodesFileName));
                tftp.RunTransfer(() => TryReadOptionalFile(_client, WarningCodesFileName));
            }
            finally
            {
                // The last download stream and the client are dropped here. The gate is released
                // afterwards, when its using scope ends.
                _stream?.Dispose();
                _stream = null;
                _client = null;
            }
        }

        private void ReadFile(TftpClient client, string fileName, Action<ITftpTransfer>? configure = null)
        {
            // Error state is cleared per file, so an exception from an earlier file cannot be
            // rethrown for this one.
            _exception = null;
            _lastError = null;
            // The event is reset before the transfer starts, so a Set left over from a previous
            // file cannot release the wait below before this transfer ends.
            _transferFinishedEvent.Reset();
            _currentFileName = fileName;

            _transfer = TftpBinaryTransfer.DownloadBinary(client, fileName);
            // configure runs before the handlers are attached and before Start, so settings such
            // as RetryCount apply to the whole transfer.
            configure?.Invoke(_transfer);

            _transfer.OnFinished += Transfer_OnReadFinished;
            _transfer.OnError += Transfer_OnError;

            // The new stream is kept in _stream rather than a local, because
            // Transfer_OnReadFinished reads the downloaded bytes from that field.
            _stream?.Dispose();
            _stream = new MemoryStream();

            try
            {
                using var stall = new TftpStallWatchdog(_transfer);
                _transfer.Start(_stream);

                // If the watchdog reports a stall, the synthetic error is routed through
                // Transfer_OnError. That sets _exception and the event just as a real device error
                // would.
                if (!stall.Wait(_transferFinishedEvent))
                {
                    Transfer_OnError(_transfer, stall.BuildStallError());
                }

                // The exception was created on the callback thread and is thrown here, on the
                // caller's thread, after the wait.
                if (_exception != null)
                    throw _exception;
            }
            finally
            {
                // The handlers are detached before Dispose, so a late callback from this transfer
                // cannot overwrite the shared fields used by the next file.
                _transfer.OnFinished -= Transfer_OnReadFinished;
                _transfer.OnError -= Transfer_OnError;
                _transfer.Dispose();
            }
        }

        /// <summary>
        /// 尝试读取一个可选文件（如 Model3D.json / ParasMeta.json）。
        /// 读取成功返回 true；设备返回 FileNotFound 或读取失败/异常统一返回 false，让主流程继续。
        /// FileNotFound 是正常稀疏态（固件没有这个可选文件），记 Information；读取失败是异常记 Warning。
        /// </summary>
        private bool TryReadOptionalFile(TftpClient client, string fileName)
        {
            try
            {
                // 可选文件只重试 1 次、超时 1s，缺失时快速判定。
                ReadFile(client, fileName, transfer =>
                {
                    // One retry with a one-second timeout lets a missing optional file fail
                    // quickly instead of waiting through the default retries.
                    transfer.RetryCount = 1;
                    transfer.RetryTimeout = TimeSpan.FromSeconds(1);
                });

                return true;
            }
            catch (Exception ex)
            {
                // _lastError still holds the error that Transfer_OnError recorded, because
                // ReadFile does not clear it on the way out. It is what lets a FileNotFound reply
                // be told apart from other failures.
                var deviceError = DeviceTftpError.From(_lastError);

                // FileNotFound 是正常稀疏态（固件没有这个可选文件），Information 而不是 Warning
                if (deviceError.IsBenignMissingFile)
                {
                    Log.Information("Optional settings file {File} is not provided by the device (FileNotFound)",
                        fileName);
                }
                else
                {
                    Log.Warning(ex, "Optional settings file {File} could not be read (kind={Kind}, device said: {Error})",
                        fileName, deviceError.Kind, deviceError.DeviceText);
                }

                // On failure the matching property is left untouched, so it keeps whatever text it
                // had before this Read.
                return false;
            }
            finally
            {
                // Cleared in finally so that an optional-file failure that was handled here does
                // not carry over into the next transfer.
                _exception = null;
                _lastError = null;
            }
        }

        /// <summary>
        /// 传输错误处理
        /// </summary>
        private void Transfer_OnError(ITftpTransfer tftpTransfer, TftpTransferError error)
        {
            // The raw error is kept so that TryReadOptionalFile can classify the failure after
            // ReadFile has thrown.
            _lastError = error;

            // 协议错误里写着错误码，设备又主动报了原因，把它们一并抛给上层。
            var deviceError = DeviceTftpError.From(error);

            // The exception is only stored here and not thrown, because this runs on the TFTP
            // callback. ReadFile or WriteFile throws it after the wait.
            _exception = new ApplicationException(BuildErrorMessage(deviceError));

            Log.Error("TFTP transfer failed on {File} ({Operation}) — kind={Kind}, device said: {DeviceError}",
                _currentFileName,
                _isWriting ? "write" : "read",
                deviceError.Kind,
                deviceError.DeviceText
            );

            // Signalled last, so the waiting thread finds _exception already assigned when it
            // wakes.
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// 友好的 TFTP 错误信息；设备确实报了原因时一并附上，诊断用。
        /// </summary>
        private string BuildErrorMessage(DeviceTftpError deviceError)
        {
            // 资源 key 与 OneWay 路径共用，保证设备侧报错在所有 TFTP 路径下呈现一致
            // （固件升级 / 固件备份 / 平台设置 / Model3D 重置 / 3D 模型导出）
            var resourceKey = deviceError.Kind switch
            {
                DeviceTftpErrorKind.FileNotFound     => "LangResSettingsFileNotFound",
                DeviceTftpErrorKind.InvalidName      => "LangResTftpInvalidFileName",
                DeviceTftpErrorKind.FileLocked       => "LangResTftpFileLocked",
                DeviceTftpErrorKind.TooManyOpenFiles => "LangResTftpTooManyOpenFiles",
                DeviceTftpErrorKind.StorageFault     => "LangResTftpStorageFault",
                DeviceTftpErrorKind.AccessViolation  => "LangResAccessViolation",
                DeviceTftpErrorKind.Network          => "LangResTFTPCommunicationFailed",
                DeviceTftpErrorKind.DeviceBusy       => "LangResTftpDeviceBusy",
                DeviceTftpErrorKind.DiskFull         => "LangResTftpDiskFull",
                DeviceTftpErrorKind.OutOfMemory      => "LangResTftpDeviceOutOfMemory",
                DeviceTftpErrorKind.SourceNotAuthorized => "LangResTftpSourceNotAuthorized",
                DeviceTftpErrorKind.IncompleteTransfer => "LangResTftpIncompleteTransfer",
                DeviceTftpErrorKind.PlatformInMotion => "LangResTftpWriteDeniedInMotion",
                DeviceTftpErrorKind.Unknown          => "LangResUnknownError",
                _                                    => "LangResUnknownError",   // 兜底
            };

            // The message uses the same keys and fallbacks as FirmwareUpdater, but fills
            // {fileName} from _currentFileName. For example, a FileLocked error while writing
            // Washout.json reports Washout.json.
            var baseMessage = (ResourcesProvider.GetResource?.Invoke(resourceKey) as string
                               ?? resourceKey)   // 兜底用 key 原文
                              .Replace("{fileName}", _currentFileName ?? string.Empty);

            // The detail line is added only when the device sent a raw message; otherwise the
            // message is the localized text alone.
            if (deviceError.RawMessage == null)
            {
                return baseMessage;
            }

            // 单独一行附设备原话。优先用与 OneWay 一致的"设备返回: {detail}"文案。
            var detailFormat = ResourcesProvider.GetResource?.Invoke("LangResTftpDeviceSaid") as string
                               ?? "设备返回: {detail}";

            // The device's text goes on its own line, using the localized "device said" format, or
            // the built-in Chinese format when no resource is found.
            return baseMessage + Environment.NewLine + detailFormat.Replace("{detail}", deviceError.DeviceText);
        }

        // 纯 UTF-8 编码器（无 BOM）：服务端用 Utf8JsonReader 解析参数文件，
        // .NET 默认的 Encoding.UTF8 会带 EF BB BF 前缀，在 JSON 首字符之前产生
        // 'U+FEFF'，嵌入式端报 Zero-length message not allowed。
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// 读取传输完成事件
        /// </summary>
        private void Transfer_OnReadFinished(ITftpTransfer tftpTransfer)
        {
            // The null checks record an exception instead of throwing, so the event below is still
            // set and the waiting ReadFile is never left blocked.
            if (_stream == null)
            {
                _exception = new NullReferenceException("_stream is null");
            }
            else if (_transfer == null)
            {
                _exception = new NullReferenceException("_transfer is null");
            }
            else
            {
                try
                {
                    var text = ReadStreamAsText(_stream);
                    // Routing goes by the transfer's file name. A name not listed here is
                    // downloaded and decoded, but its text is discarded.
                    switch (_transfer.Filename)
                    {
                        case "GeneralParas.json":
                            GeneralParasText = text;
                            break;
                        case "IPAddress.json":
                            IPAddressText = text;
                            break;
                        case "Hardware.json":
                            HardwareText = text;
                            break;
                        case "Washout.json":
                            WashoutText = text;
                            break;
                        case "HomePulse.json":
                            HomePulseText = text;
                            break;
                        case "License.json":
                            LicenseText = text;
                            break;
                        case Model3DFileName:
                            Model3DText = text;
                            break;
                        case ParasMetaFileName:
                            ParasMetaText = text;
                            break;
                        case InfoFileName:
                            InfoText = text;
                            break;
                        case FaultCodesFileName:
                            FaultCodesText = text;
                            break;
                        case WarningCodesFileName:
                            WarningCodesText = text;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A decoding failure is recorded like a transfer error, so ReadFile rethrows
                    // it for this file.
                    _exception = ex;
                }
            }

            // Set on every path, success or recorded failure, to release the wait in ReadFile.
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// 将流转换为文本
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static string ReadStreamAsText(Stream stream)
        {
            // The download leaves the position at the end, so it is rewound before reading. BOM
            // detection drops a leading byte-order mark if the device sent one, and leaveOpen
            // leaves _stream for its owner to dispose.
            stream.Position = 0;
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
            return reader.ReadToEnd();
        }

        public void Write()
        {
            _exception = null;
            _lastError = null;
            // _isWriting = true makes Transfer_OnError log failures during this call as "write".
            _isWriting = true;

            using var tftp = TftpGate.Enter(_iPAddress, "write settings");
            _client = new TftpClient(new IPEndPoint(IPAddress.Parse(_iPAddress), _tftpPort), _localEndPoint);

            try
            {
                // Only these seven files are uploaded, in this order. Info, ParasMeta, FaultCodes
                // and WarningCodes are downloaded by Read but never written back.
                tftp.RunTransfer(() => WriteFile(_client, "GeneralParas.json"));
                tftp.RunTransfer(() => WriteFile(_client, "Hardware.json"));
                tftp.RunTransfer(() => WriteFile(_client, Model3DFileName));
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
            // The file name is recorded first, so an error raised at any later step names the
            // right file.
            _currentFileName = filename;
            _exception = null;
            _lastError = null;

            _transferFinishedEvent.Reset();
            var transfer = TftpBinaryTransfer.UploadBinary(client, filename);
            // Uploads use three retries, while optional reads are cut down to one.
            transfer.RetryCount = 3;
            transfer.OnFinished += Transfer_OnWriteFinished;
            transfer.OnError += Transfer_OnError;

            // A file name not listed here maps to an empty string, which would upload an empty
            // file.
            string text = filename switch
            {
                "GeneralParas.json" => GeneralParasText,
                "Hardware.json" => HardwareText,
                Model3DFileName => Model3DText,
                "IPAddress.json" => IPAddressText,
                "Washout.json" => WashoutText,
                "HomePulse.json" => HomePulseText,
                "License.json" => LicenseText,
                _ => string.Empty
            };

            // 设备端的 JSON 解析器不容许 BOM，这里直接用 UTF-8 无 BOM 编码。
            _stream?.Dispose();
            // The bytes carry no BOM, so the device's parser sees '{' as the first byte.
            _stream = new MemoryStream(Utf8NoBom.GetBytes(text));

            try
            {
                using var stall = new TftpStallWatchdog(transfer);
                transfer.Start(_stream);

                // A stall is handled exactly as in ReadFile, by synthesizing an error through
                // Transfer_OnError.
                if (!stall.Wait(_transferFinishedEvent))
                {
                    Transfer_OnError(transfer, stall.BuildStallError());
                }

                // Thrown on the caller's thread, so Write stops at the first file that fails.
                if (_exception != null)
                    throw _exception;
            }
            finally
            {
                // The handlers are detached before Dispose so that late callbacks cannot disturb
                // the next file's transfer.
                transfer.OnFinished -= Transfer_OnWriteFinished;
                transfer.OnError -= Transfer_OnError;
                transfer.Dispose();
            }
        }

        /// <summary>
        /// 写入传输完成事件
        /// </summary>
        /// <param name="transfer"></param>
        private void Transfer_OnWriteFinished(ITftpTransfer transfer)
        {
            // An upload has no result to store, so finishing only releases the wait in WriteFile.
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// 实现IDisposable
        /// </summary>
        public void Dispose()
        {
            // Disposes the last transfer, the stream and the wait handle. After this, Read and
            // Write cannot wait on the event anymore.
            _transfer?.Dispose();
            _stream?.Dispose();
            _transferFinishedEvent.Dispose();
        }
    }
}
