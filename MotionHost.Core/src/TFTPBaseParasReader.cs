/*
 * Downloads a motion base's configuration over TFTP and merges it into one BaseParas object.
 * ReadDeviceConfigs holds the device's TftpGate session for the whole read and fetches three
 * required JSON files, then three optional ones, each as one cooldown-spaced transfer. Every
 * transfer runs through ReadFile, which starts the download into a fresh memory stream and blocks
 * on a shared event until Transfer_OnFinished parses the bytes into _baseParas or Transfer_OnError
 * builds a user-facing exception; ReadFile then rethrows whatever either callback stored. Calls
 * must stay sequential, since the stream, event, error fields and ReadingFile are shared by all
 * transfers.
 */
using MotionHost.Core.Enums;
using MotionHost.Core.Parameters;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Tftp.Net;
using ValteNo.CommonModule.Json;

namespace MotionHost.Core
{
    internal class TFTPBaseParasReader : IBaseParasReader
    {
        /// <summary>
        /// UDP port of the device's TFTP server; also shown in network-failure messages and logs.
        /// </summary>
        private int _tftpPort;
        /// <summary>
        /// Optional local endpoint handed to each TftpClient as is, null included.
        /// </summary>
        private IPEndPoint? _localEndPoint;
        /// <summary>
        /// Optional fault-code table, read through TryReadOptionalFile, so firmware without it
        /// still yields a successful read.
        /// </summary>
        public const string FaultCodesFileName = "FaultCodes.json";

        /// <summary>
        /// 警报码表文件。
        /// </summary>
        public const string WarningCodesFileName = "WarningCodes.json";

        /// <summary>
        /// 模式切换运动台型文件。仅当随机附带该文件时才会读取，旧固件缺失时不报错。
        /// </summary>
        public const string Model3DFileName = "Model3D.json";

        /// <summary>
        /// Client for the current ReadDeviceConfigs call only; cleared in its finally block.
        /// </summary>
        private TftpClient? _client;
        /// <summary>
        /// Buffer for the transfer in flight; replaced before each download and read by
        /// Transfer_OnFinished, so only one transfer may use it at a time.
        /// </summary>
        private Stream? _stream;
        /// <summary>
        /// Reset by ReadFile before each start and set by both completion callbacks, so the blocked
        /// ReadFile wakes on success and on error alike.
        /// </summary>
        private readonly ManualResetEventSlim _transferFinishedEvent;
        /// <summary>
        /// Built anew per ReadDeviceConfigs and filled piecemeal by Transfer_OnFinished, one file
        /// at a time.
        /// </summary>
        private BaseParas _baseParas;
        private string _motionBaseIP;
        /// <summary>
        /// Handoff from the callbacks to ReadFile: null means the last transfer succeeded, anything
        /// else is thrown on the calling thread.
        /// </summary>
        private Exception? _tftpException;

        public TFTPBaseParasReader(int tftpPort, IPEndPoint? localEndPoint = null)
        {
            _tftpPort = tftpPort;
            _localEndPoint = localEndPoint;
            _transferFinishedEvent = new ManualResetEventSlim(false);
            _baseParas = new BaseParas();
            _motionBaseIP = "";
            ReadingFile = string.Empty;
        }

        /// <summary>
        /// Name of the file being fetched, used in headlines, JSON error text and logs. It is
        /// cleared only after all six transfers return, so after a failed read it still names the
        /// file that failed.
        /// </summary>
        public string ReadingFile { get; private set; }

        /// <summary>
        /// Raw error of the most recent failed transfer; cleared at the start of each ReadFile and
        /// after each optional read.
        /// </summary>
        public TftpTransferError? LastError { get; private set; }

        /// <summary>
        /// The structured form of <see cref="LastError"/>, split into Kind + DeviceText. Same
        /// null convention: null on a clean read, and never left over from an earlier failed one.
        /// </summary>
        public DeviceTftpError? DeviceError { get; private set; }

        /// <summary>
        /// State is reset first so nothing leaks from an earlier call, and IPAddress.Parse throws
        /// on a non-IP string before the gate is entered. A failing required file throws out of
        /// this method and skips the remaining files; a failing optional file is only logged.
        /// Example: a device serving only the three required files returns a BaseParas with just
        /// the general, hardware and info fields set.
        /// </summary>
        public BaseParas ReadDeviceConfigs(string motionBaseIP)
        {
            Log.Information("TFTPBaseParasReader init {0}", motionBaseIP);
            _motionBaseIP = motionBaseIP;
            _baseParas = new BaseParas();
            LastError = null;
            DeviceError = null;
            var address = IPAddress.Parse(motionBaseIP);

            // Claim the device's TFTP channel for the whole read.
            using var session = TftpGate.Enter(motionBaseIP, "read device configs");
            _client = new TftpClient(new IPEndPoint(address, _tftpPort), _localEndPoint);
            try
            {
                ReadingFile = "GeneralParas.json";
                session.RunTransfer(() => ReadFile(_client, "GeneralParas.json"));

                ReadingFile = "Hardware.json";
                session.RunTransfer(() => ReadFile(_client, "Hardware.json"));

                ReadingFile = "Info.json";
                session.RunTransfer(() => ReadFile(_client, "Info.json"));

                // Model3D.json must come after Hardware.json: its TableFormMode overrides the
                // Hardware value, but only when it is non-negative.
                ReadingFile = Model3DFileName;
                session.RunTransfer(() => TryReadOptionalFile(_client, Model3DFileName));

                ReadingFile = FaultCodesFileName;
                session.RunTransfer(() => TryReadOptionalFile(_client, FaultCodesFileName));

                ReadingFile = WarningCodesFileName;
                session.RunTransfer(() => TryReadOptionalFile(_client, WarningCodesFileName));

                // Reached only when every transfer above returned without throwing.
                ReadingFile = "";
            }
            finally
            {
                // Runs on success and on failure, dropping the last buffer and the client so
                // neither outlives the call.
                _stream?.Dispose();
                _stream = null;
                _client = null;
            }
            Log.Information($"TFTPBaseParasReader read finished");
            return _baseParas;
        }

        /// <summary>
        /// Reads a file that older device firmware may not provide, without letting its
        /// absence fail the read that already succeeded.
        /// </summary>
        private void TryReadOptionalFile(TftpClient client, string fileName)
        {
            try
            {
                // The configure callback runs after ReadFile sets RetryCount to 3, so these lower
                // values win.
                ReadFile(client, fileName, transfer =>
                {
                    // Not finding the file is the answer, not a failure to wait out: keep the
                    // retry budget short so a device that lacks the file does not stall the read.
                    transfer.RetryCount = 1;
                    transfer.RetryTimeout = TimeSpan.FromSeconds(1);
                });
            }
            catch (Exception ex)
            {
                // The kind comes from the device's own reason code.
                var deviceError = DeviceTftpError.From(LastError);
                // When the failure came from Transfer_OnError, LastError holds this file's error;
                // only a benign missing-file kind is logged at Information level, everything else
                // becomes a warning carrying the device's text.
                if (deviceError.IsBenignMissingFile)
                {
                    // Benign by design: an old device cannot provide it.
                    Log.Information("Optional file {File} is not provided by the device (FileNotFound)", fileName);
                }
                else
                {
                    // Say which rule bounced it, from the device's own bytes,
                    // rather than letting it look like firmware that lacks the file.
                    Log.Warning(
                        ex,
                        "Optional file {File} could not be read (kind={Kind}, device said: {Error})",
                        fileName, deviceError.Kind, deviceError.DeviceText);
                }
            }
            finally
            {
                // Speculative reads are not reportable failures: clear the error state so a
                // missing optional file does not mark the whole read as failed.
                _tftpException = null;
                // Together with the catch, this keeps any optional-file failure from propagating:
                // the exception is swallowed and no error state remains for callers to read.
                LastError = null;
                DeviceError = null;
            }
        }

        /// <summary>
        /// Blocks the caller until the transfer ends, through the event, the watchdog and the
        /// callbacks. Every error path ends in _tftpException, which is thrown here; a clean return
        /// means Transfer_OnFinished handled the file without error.
        /// </summary>
        private void ReadFile(TftpClient client, string filename, Action<ITftpTransfer>? configure = null)
        {
            Log.Information("TFTPBaseParasReader read {0}", filename);
            // Cleared first so an exception left from the previous file is never rethrown for this
            // one.
            _tftpException = null;
            LastError = null;
            DeviceError = null;

            // Reset before Start so a Set left over from the previous transfer cannot release the
            // wait early.
            _transferFinishedEvent.Reset();
            var transfer = client.DownloadBinary(filename);
            // Default retry budget, applied before configure so callers can override it.
            transfer.RetryCount = 3;
            configure?.Invoke(transfer);
            // Attached per transfer and removed in finally, so a finished transfer no longer calls
            // back into this reader.
            transfer.OnFinished += Transfer_OnFinished;
            transfer.OnError += Transfer_OnError;
            // Each file gets its own MemoryStream; the previous buffer is disposed here.
            _stream?.Dispose();
            _stream = new MemoryStream();
            try
            {
                using (var watchdog = new TftpStallWatchdog(transfer))
                {
                    transfer.Start(_stream);
                    // A false return from the watchdog counts as a stall; routing it through
                    // Transfer_OnError gives it the same exception and log line as a
                    // device-reported error.
                    if (!watchdog.Wait(_transferFinishedEvent))
                    {
                        // The transfer stalled; report it as a failed transfer.
                        Transfer_OnError(transfer, watchdog.BuildStallError());
                    }
                    // A callback or the stall path may have set this; throwing inside the using
                    // still disposes the watchdog, and the finally still detaches the handlers.
                    if (_tftpException != null)
                    {
                        throw _tftpException;
                    }
                }
            }
            finally
            {
                transfer.OnFinished -= Transfer_OnFinished;
                transfer.OnError -= Transfer_OnError;
                transfer.Dispose();
            }
        }

        /// <summary>
        /// Records the error in raw and structured form, builds the user-facing exception, logs the
        /// full detail and wakes ReadFile. Network errors use a localized template with {ip},
        /// {tftpPort}, {msg} and {r} replaced; every other error gets a kind-based headline plus
        /// the device's text.
        /// </summary>
        private void Transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            LastError = error;
            DeviceError = DeviceTftpError.From(error);
            string headline;
            if (error is NetworkError networkError)
            {
                var msg = (ResourcesProvider.GetResource?.Invoke("LangResFailedToEstablishTFTPCommunication") as string)
                    ?.Replace("{ip}", _motionBaseIP)
                    .Replace("{tftpPort}", _tftpPort.ToString())
                    .Replace("{msg}", networkError.Exception.Message)
                    .Replace("{r}", Environment.NewLine);
                _tftpException = new ApplicationException(msg);
            }
            else
            {
                // Example: a FileLocked error on Hardware.json gives the LangResTftpFileLocked
                // text with {fileName} set to Hardware.json, followed on a new line by the
                // device's own text when it sent any.
                headline = BuildHeadline(DeviceError);
                _tftpException = new ApplicationException(AppendDeviceText(headline, DeviceError));
            }
            // The engineer's report needs the exact code and text; the modal above is
            // from a fixed set and can not carry them.
            Log.Error("TFTP transfer failed on {File} from {Ip}:{Port} — kind={Kind}, device said: {DeviceError}",
                ReadingFile, _motionBaseIP, _tftpPort, DeviceError.Kind, error);
            // Set last, after LastError, DeviceError and _tftpException are in place, so ReadFile
            // sees all of them when it wakes.
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// A headline that names the file and says what is wrong with it. Which sentence is
        /// keyed off <see cref="DeviceTftpErrorKind"/> — the bytes the device itself sent —
        /// never off substring-matching its wording, which is exactly what breaks when the
        /// firmware rewords something.
        /// </summary>
        private string BuildHeadline(DeviceTftpError deviceError)
        {
            // PlatformInMotion, IncompleteTransfer and AccessViolation share one headline; Unknown
            // and any unlisted kind fall to LangResUnknownError.
            var key = deviceError.Kind switch
            {
                DeviceTftpErrorKind.FileNotFound => "LangResSettingsFileNotFound",
                DeviceTftpErrorKind.InvalidName => "LangResTftpInvalidFileName",
                DeviceTftpErrorKind.FileLocked => "LangResTftpFileLocked",
                DeviceTftpErrorKind.TooManyOpenFiles => "LangResTftpTooManyOpenFiles",
                DeviceTftpErrorKind.StorageFault => "LangResTftpStorageFault",
                DeviceTftpErrorKind.DeviceBusy => "LangResTftpDeviceBusy",
                DeviceTftpErrorKind.DiskFull => "LangResTftpDiskFull",
                DeviceTftpErrorKind.OutOfMemory => "LangResTftpDeviceOutOfMemory",
                DeviceTftpErrorKind.SourceNotAuthorized => "LangResTftpSourceNotAuthorized",
                DeviceTftpErrorKind.Network => "LangResTFTPCommunicationFailed",
                DeviceTftpErrorKind.PlatformInMotion => "LangResAccessViolation",
                DeviceTftpErrorKind.IncompleteTransfer => "LangResAccessViolation",
                DeviceTftpErrorKind.AccessViolation => "LangResAccessViolation",
                DeviceTftpErrorKind.Unknown => "LangResUnknownError",
                _ => "LangResUnknownError"
            };
            // If GetResource is unset or the key has no string, the key itself is used, so the
            // headline is never null.
            var template = ResourcesProvider.GetResource?.Invoke(key) as string ?? key;
            return template.Replace("{fileName}", ReadingFile);
        }

        /// <summary>
        /// With no raw message the headline is returned unchanged; otherwise a second line follows,
        /// built from LangResTftpDeviceSaid or the built-in fallback with {detail} set to
        /// DeviceText.
        /// </summary>
        private static string AppendDeviceText(string headline, DeviceTftpError deviceError)
        {
            // The device sent nothing for this case, so the headline is the whole answer.
            if (deviceError.RawMessage is null)
            {
                return headline;
            }
            var template = ResourcesProvider.GetResource?.Invoke("LangResTftpDeviceSaid") as string
                           ?? "设备返回: {detail}";
            return headline + Environment.NewLine + template.Replace("{detail}", deviceError.DeviceText);
        }

        /// <summary>
        /// Parses the downloaded bytes by file name into _baseParas. A JsonException becomes a
        /// localized format message naming ReadingFile; any other exception is stored as is. A file
        /// name with no branch is only logged.
        /// </summary>
        private void Transfer_OnFinished(ITftpTransfer transfer)
        {
            try
            {
                // Turns a missing buffer into a stored exception rather than a
                // NullReferenceException.
                var stream = _stream ?? throw new InvalidOperationException("transfer finished before stream was created");
                if (transfer.Filename == "Info.json")
                {
                    // Rewind: after the download the position sits at the end, and reading from
                    // there would give an empty string.
                    stream.Position = 0;
                    using var reader = new StreamReader(stream);
                    var json = reader.ReadToEnd();
                    var info = json.FromJson<Info>();
                    _baseParas.Version = info.Version;
                    _baseParas.BuildTime = info.BuildTime;
                    _baseParas.McuID = info.McuID;
                }
                else if (transfer.Filename == "GeneralParas.json")
                {
                    stream.Position = 0;
                    var streamReader = new StreamReader(stream);
                    var generalParasJson = streamReader.ReadToEnd();
                    // Older firmware lacks this field; read with the schema the file
                    // actually carries.
                    IGeneralParas generalParas = generalParasJson.Contains("MinRoll", StringComparison.OrdinalIgnoreCase)
                        ? generalParasJson.FromJson<GeneralParas>()
                        : generalParasJson.FromJson<GeneralParasBefore156>();

                    // Both schemas are read through IGeneralParas, so the copy below does not
                    // depend on which one was parsed.
                    _baseParas.HomeOffset = generalParas.HomeOffset;
                    _baseParas.TopOffset = generalParas.TopOffset;
                    _baseParas.SerialNumber = generalParas.SN.ToString();
                    _baseParas.MaxPitch = generalParas.MaxPitch;
                    _baseParas.MinPitch = generalParas.MinPitch;
                    _baseParas.MaxRoll = generalParas.MaxRoll;
                    _baseParas.MinRoll = generalParas.MinRoll;
                    _baseParas.MaxYaw = generalParas.MaxYaw;
                    _baseParas.MinYaw = generalParas.MinYaw;
                    _baseParas.MaxSway = generalParas.MaxSway;
                    _baseParas.MinSway = generalParas.MinSway;
                    _baseParas.MaxSurge = generalParas.MaxSurge;
                    _baseParas.MinSurge = generalParas.MinSurge;
                    _baseParas.MaxHeave = generalParas.MaxHeave;
                    _baseParas.MinHeave = generalParas.MinHeave;
                    _baseParas.MaxAngVel = generalParas.MaxAngVel;
                    _baseParas.MaxAngAcc = generalParas.MaxAngAcc;
                    _baseParas.MaxLinearVel = generalParas.MaxLinearVel;
                    _baseParas.MaxLinearAcc = generalParas.MaxLinearAcc;
                    _baseParas.MaxStrokeVel = generalParas.MaxStrokeVel;
                    _baseParas.MaxStrokeAcc = generalParas.MaxStrokeAcc;
                }
                else if (transfer.Filename == "Hardware.json")
                {
                    stream.Position = 0;
                    var streamReader = new StreamReader(stream);
                    var hardwareString = streamReader.ReadToEnd();
                    var hardware = hardwareString.FromJson<MotionHost.Core.Parameters.Hardware>();
                    _baseParas.DeviceType = hardware.DeviceType;
                    _baseParas.Stroke = hardware.Stroke;
                    _baseParas.ZeroLength = hardware.ZeroLength;
                    _baseParas.MotorRatedTorque = hardware.MotorRatedTorque;
                    _baseParas.GearRatio = hardware.GearRatio;
                    _baseParas.MotorMaxRPM = hardware.MotorMaxRPM;
                    _baseParas.ScrewPitch = hardware.ScrewPitch;
                    _baseParas.BaseLongSide = hardware.BaseLongSide;
                    _baseParas.BaseShortSide = hardware.BaseShortSide;
                    _baseParas.MotionLongSide = hardware.MotionLongSide;
                    _baseParas.MotionShortSide = hardware.MotionShortSide;
                    _baseParas.FourAxesLongSide = hardware.FourAxesLongSide;
                    _baseParas.FourAxesWideSide = hardware.FourAxesWideSide;
                    _baseParas.TableFormMode = hardware.TableFormMode;
                }
                else if (transfer.Filename == Model3DFileName)
                {
                    stream.Position = 0;
                    var streamReader = new StreamReader(stream);
                    var model3D = streamReader.ReadToEnd().FromJson<Model3D>();
                    // Only a real (non-negative) mode updates what Hardware already said.
                    if (model3D.TableFormMode >= 0)
                    {
                        _baseParas.TableFormMode = model3D.TableFormMode;
                    }
                    // The remaining Model3D fields are copied unconditionally.
                    _baseParas.MotorFlange = model3D.MotorFlange;
                    _baseParas.JointBaseType = model3D.JointBaseType;
                    _baseParas.ModelScale = model3D.ModelScale;
                    _baseParas.TopTableScale = model3D.TopTableScale;
                    _baseParas.BaseTableScale = model3D.BaseTableScale;
                    _baseParas.UpperJointScale = model3D.UpperJointScale;
                    _baseParas.LowerJointScale = model3D.LowerJointScale;
                    _baseParas.UpperAnnularOuterRatio = model3D.UpperAnnularOuterRatio;
                    _baseParas.UpperAnnularInnerRatio = model3D.UpperAnnularInnerRatio;
                    _baseParas.UpperAnnularThicknessRatio = model3D.UpperAnnularThicknessRatio;
                    _baseParas.LowerAnnularOuterRatio = model3D.LowerAnnularOuterRatio;
                    _baseParas.LowerAnnularInnerRatio = model3D.LowerAnnularInnerRatio;
                    _baseParas.LowerAnnularThicknessRatio = model3D.LowerAnnularThicknessRatio;
                    _baseParas.UpperHexLongRatio = model3D.UpperHexLongRatio;
                    _baseParas.UpperHexShortRatio = model3D.UpperHexShortRatio;
                    _baseParas.UpperHexHoleRatio = model3D.UpperHexHoleRatio;
                    _baseParas.UpperHexHoleCornerRatio = model3D.UpperHexHoleCornerRatio;
                    _baseParas.LowerHexLongRatio = model3D.LowerHexLongRatio;
                    _baseParas.LowerHexShortRatio = model3D.LowerHexShortRatio;
                }
                else if (transfer.Filename == FaultCodesFileName)
                {
                    // ReadStreamAsText leaves the buffer open; the table TryParseFaults returns is
                    // stored as is.
                    _baseParas.FaultCodes = DeviceCodes.DeviceCodeTableJson.TryParseFaults(ReadStreamAsText());
                }
                else if (transfer.Filename == WarningCodesFileName)
                {
                    _baseParas.WarningCodes = DeviceCodes.DeviceCodeTableJson.TryParseWarnings(ReadStreamAsText());
                }
                Log.Information("TFTPBaseParasReader read {0} done", transfer.Filename);
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Example: a malformed Hardware.json with no template available yields
                // "Hardware.json: " followed by the parser's message.
                var msg = (ResourcesProvider.GetResource?.Invoke("LangResJsonDataFormatIsIncorrect") as string)
                    ?.Replace("{fileName}", ReadingFile)
                    .Replace("{detail}", ex.Message)
                    .Replace("{r}", Environment.NewLine) ?? $"{ReadingFile}: {ex.Message}";
                _tftpException = new ApplicationException(msg);
                Log.Error(ex, msg);
            }
            catch (Exception e)
            {
                _tftpException = e;
                Log.Error(e, "TFTPBaseParasReader read {0} failed", transfer.Filename);
            }
            // Outside both catch blocks, so success and failure alike release ReadFile.
            _transferFinishedEvent.Set();
        }

        /// <summary>
        /// Reads the current buffer from its start as UTF-8. leaveOpen keeps _stream open so
        /// ReadFile can dispose it itself later; with no buffer the result is an empty string.
        /// </summary>
        private string ReadStreamAsText()
        {
            if (_stream is null) return string.Empty;
            _stream.Position = 0;
            using var reader = new StreamReader(_stream, Encoding.UTF8, leaveOpen: true);
            return reader.ReadToEnd();
        }
    }
}
