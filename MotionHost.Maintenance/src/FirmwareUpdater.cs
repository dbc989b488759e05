/*
 * Moves a firmware image to and from the device over TFTP. UploadAsync reads a local file fully
 * into memory and sends it as app.bin, and ExportAsync downloads app_backup.bin into memory and
 * then writes it to a local file. Each call first enters TftpGate for the remote IP and waits its
 * turn, then builds a fresh TftpClient. The transfer's finish, error and stall outcomes are
 * funnelled into one TaskCompletionSource that the method awaits. CompleteWithError turns the
 * device's reply into an exception; only on the export path does a missing file become the benign
 * FirmwareBackupNotOnDeviceException. Progress, success and error are raised as events, and
 * exceptions thrown by their handlers are swallowed so the transfer can still settle.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Tftp.Net;
using MotionHost.Core;
using MotionHost.Core.Enums;

namespace MotionHost.Maintenance
{
    /// <summary>
    /// 当 TFTP 服务器没有 app_backup.bin（例如从未固化过认证）时与真正的「认证校验失败」区分开来。
    /// </summary>
    public class FirmwareBackupNotOnDeviceException : ApplicationException
    {
        /// <summary>
        /// Raised only by CompleteWithError, when an export has missingFileIsBenign set and the
        /// device reply is classed as a benign missing file, so callers can catch it apart from a
        /// plain ApplicationException.
        /// </summary>
        public FirmwareBackupNotOnDeviceException() { }
        public FirmwareBackupNotOnDeviceException(string message) : base(message) { }
        public FirmwareBackupNotOnDeviceException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// 固件更新和导出器类，使用TFTP协议
    /// </summary>
    public class FirmwareUpdater
    {
        /// <summary>
        /// 指向远程主机的TFTP服务器
        /// </summary>
        public string RemoteIP { get; set; } = "";
        /// <summary>
        /// TFTPPort and LocalEndPoint are read each time UploadAsync or ExportAsync builds its
        /// TftpClient, so a change takes effect on the next transfer and not on one already
        /// running.
        /// </summary>
        public int TFTPPort { get; set; }
        public IPEndPoint? LocalEndPoint { get; set; }

        /// <summary>
        /// TFTP客户端
        /// </summary>
        private TftpClient _client;

        /// <summary>
        /// 传输成功完成时
        /// </summary>
        public event EventHandler? SuccessfullyCompleted;

        /// <summary>
        /// 进度改变时，进度通过TransferredBytes和TotalBytes属性来获得
        /// </summary>
        public event EventHandler? ProgressChanged;

        /// <summary>
        /// 发生错误时
        /// </summary>
        public event EventHandler<string>? OnError;

        /// <summary>
        /// 读取平台状态的回调（<see cref="MotionHost.Core.Enums.eState"/>）。
        /// 运动中禁止写入固件，避免损坏参数。仅当设置了回调时才校验。
        /// </summary>
        public Func<MotionHost.Core.Enums.eState>? PlatformState { get; set; }

        /// <summary>
        /// 实时输出已传输的字节数
        /// </summary>
        public long TransferredBytes { get; private set; }

        /// <summary>
        /// 此次传输的总字节数
        /// </summary>
        public long TotalBytes { get; private set; }

        /// <summary>
        /// 正在更新固件
        /// </summary>
        public bool IsUpdating { get; private set; }

        /// <summary>
        /// 正在导出固件
        /// </summary>
        public bool IsExporting { get; private set; }

        // 上传固件
        public async Task UploadAsync(string firmwareFile)
        {
            // The state check runs only when a PlatformState callback is set; with no callback the
            // pattern does not match and the upload goes ahead unchecked.
            if (PlatformState?.Invoke() is MotionHost.Core.Enums.eState state)
            {
                if (!DeviceWritePolicy.IsWriteAllowed(state))
                {
                    // The refusal is thrown before IsUpdating is set, so a denied upload never
                    // flips the flag and never enters the TFTP gate.
                    throw new InvalidOperationException(
                        DeviceWritePolicy.BuildWriteDeniedMessage(state));
                }
            }

            // Set before the gate is entered and cleared in finally, so IsUpdating stays true
            // while waiting for the gate, during the transfer and through a stall, and resets on
            // any exception.
            IsUpdating = true;
            try
            {
                // The gate is keyed by the remote IP, and its using scope covers the whole
                // transfer. The TFTP traffic starts only after both EnterAsync and WaitTurnAsync
                // have completed.
                using var tftp = await TftpGate.EnterAsync(
                    RemoteIP,
                    "firmware upload",
                    TimeSpan.FromSeconds(60));
                await tftp.WaitTurnAsync();

                var fileStream = new FileStream(firmwareFile, FileMode.Open, FileAccess.Read);
                byte[]? buffer = null;
                await using (fileStream)
                {
                    // The whole image is held in memory; the buffer is sized from the file length
                    // and filled by ReadExactlyAsync before any packet is sent.
                    buffer = new byte[fileStream.Length];

                    await fileStream.ReadExactlyAsync(buffer, 0, (int)fileStream.Length);
                    // TotalBytes is the local file length, set before Start, so ProgressChanged
                    // handlers can compare TransferredBytes against it from the first report.
                    TotalBytes = fileStream.Length;

                    var remoteIP = IPAddress.Parse(RemoteIP);
                    // A new client is created per call and replaces any earlier one in _client.
                    _client = new TftpClient(new IPEndPoint(remoteIP, TFTPPort), LocalEndPoint!);

                    // The device-side name is always app.bin, whatever the local file is called.
                    var startTransfer = TftpBinaryTransfer.UploadBinary(_client, "app.bin");

                    // RunContinuationsAsynchronously keeps the awaiting code from running inline
                    // on the TFTP callback thread that calls TrySetResult or TrySetException.
                    var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                    startTransfer.OnProgress += Transfer_OnProgress;

                    // On finish the transfer is disposed first, then SuccessfullyCompleted is
                    // raised, and only then does the task complete. If Dispose throws, the task is
                    // faulted with that exception instead.
                    startTransfer.OnFinished += (t) =>
                    {
                        try
                        {
                            ((IDisposable)t).Dispose();
                            RaiseSuccessfullyCompleted();
                            tcs.TrySetResult();
                        }
                        catch (Exception transferEx)
                        {
                            tcs.TrySetException(transferEx);
                        }
                    };

                    // No missingFileIsBenign flag here, so a FileNotFound reply during upload is
                    // reported as a normal ApplicationException.
                    startTransfer.OnError += (t, error) => CompleteWithError(t, error, tcs);

                    // The MemoryStream wraps the buffer read above. Both it and the watchdog bound
                    // to this transfer are disposed when the using block ends.
                    using var stream = new MemoryStream(buffer!);
                    using var stall = new MotionHost.Core.TftpStallWatchdog(startTransfer);

                    startTransfer.Start(stream);

                    // 看门狗拿 tcs.Task 做哨兵：进度停了又收不到完成/错误包，就合成一个错误让它退出来。
                    if (!await stall.WaitAsync(tcs.Task))
                    {
                        // If WaitAsync reports a stall, the synthetic error goes through the same
                        // CompleteWithError path, which disposes the transfer and faults tcs.
                        // Awaiting tcs.Task then rethrows that exception to the caller.
                        CompleteWithError(startTransfer, stall.BuildStallError(), tcs);
                        await tcs.Task;
                    }
                }
            }
            finally
            {
                // Reset on every exit: success, denied state, file error, TFTP error or stall.
                IsUpdating = false;
            }
        }

        // 导出固件
        public async Task ExportAsync(string outputFilePath)
        {
            // Unlike UploadAsync, no PlatformState check runs before an export.
            IsExporting = true;
            try
            {
                using var tftp = await TftpGate.EnterAsync(
                    RemoteIP,
                    "firmware export",
                    TimeSpan.FromSeconds(60));
                await tftp.WaitTurnAsync();

                var remoteIP = IPAddress.Parse(RemoteIP);
                _client = new TftpClient(new IPEndPoint(remoteIP, TFTPPort), LocalEndPoint!);

                // The backup is always requested as app_backup.bin. A missing file is treated as
                // benign further down.
                var startTransfer = TftpBinaryTransfer.DownloadBinary(_client, "app_backup.bin");

                var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                // 创建临时流用于下载
                var downloadStream = new MemoryStream();

                startTransfer.OnProgress += Transfer_OnProgress;

                // The finish handler hands the disk write to Task.Run and returns at once, so the
                // TFTP callback is not held up by file I/O. tcs completes only after the file is
                // saved, so the caller sees either a written file or the save exception.
                startTransfer.OnFinished += (t) => _ = Task.Run(async () =>
                {
                    try
                    {
                        // 保存文件时也设置为无共享/非追加模式，防止冲突
                        await SaveStreamToFileAsync(downloadStream, outputFilePath);
                        RaiseSuccessfullyCompleted();
                        tcs.TrySetResult();
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                    finally
                    {
                        ((IDisposable)t).Dispose();
                        downloadStream.Dispose();
                    }
                });

                startTransfer.OnError += (t, error) =>
                {
                    downloadStream.Dispose();
                    // missingFileIsBenign is true here. For example, a FileNotFound reply on a
                    // device that never made a backup yields FirmwareBackupNotOnDeviceException
                    // instead of an error message.
                    CompleteWithError(t, error, tcs, missingFileIsBenign: true);
                };

                using var stall = new MotionHost.Core.TftpStallWatchdog(startTransfer);

                startTransfer.Start(downloadStream);

                if (!await stall.WaitAsync(tcs.Task))
                {
                    // The stall path passes no benign flag, so a stalled export always surfaces as
                    // an ApplicationException, even if the file is merely absent.
                    downloadStream.Dispose();
                    CompleteWithError(startTransfer, stall.BuildStallError(), tcs);
                    await tcs.Task;
                }
            }
            finally
            {
                IsExporting = false;
            }
        }

        /// <summary>
        /// 把一次传输的失败原因 —— 尤其是设备返回的真实原因 —— 报给日志和界面。
        /// 注意：必须在 <c>Dispose</c> 之前把 <c>ErrorMessage</c> 取出来，
        /// 否则设备那句原话就永远丢了。
        /// </summary>
        private void CompleteWithError(ITftpTransfer transfer, TftpTransferError error,
            TaskCompletionSource tcs, bool missingFileIsBenign = false)
        {
            // The library error is classified once into a kind, raw device text and a benign flag;
            // both the exception choice and the message text use that result.
            var deviceError = DeviceTftpError.From(error);

            // 设备返回 FileNotFound 且是正常态（固件导出在设备上只有先做过一次才会有备份）：
            // 不要抛 ApplicationException 给用户弹错误框，告诉上游“这是留给你静默处理的良性事件”
            // 上游（FirmwareUpdater.ExportAsync 的调用方）只需记录日志，不应弹错误提示
            Exception exception = missingFileIsBenign && deviceError.IsBenignMissingFile
                ? new FirmwareBackupNotOnDeviceException(
                    MotionHost.Core.ResourcesProvider.GetResource?.Invoke("LangResFirmwareBackupNotOnDevice") as string
                    ?? "设备上没有固件备份文件。它可能要执行过一次固件导出之后才会生成。")
                : new ApplicationException(BuildErrorMessage(deviceError, transfer.Filename));

            // Handlers get the raw error's ToString(). Their exceptions are swallowed, so tcs is
            // still faulted below.
            try { OnError?.Invoke(this, error.ToString() ?? string.Empty); }
            catch { }

            // The exception and its device text were built before this Dispose. TrySetException
            // makes a second completion, such as a late error after a stall, a no-op.
            transfer.Dispose();
            tcs.TrySetException(exception);
        }

        /// <summary>
        /// 友好的 TFTP 错误信息；设备确实给出原因时一并附上，诊断用。
        /// 文案与常规设置上传保持一致，避免同一种错误在不同路径显示不同。
        /// </summary>
        private static string BuildErrorMessage(DeviceTftpError deviceError, string? fileName)
        {
            // 资源 key 与 OneWay / TwoWay 共用，保证设备侧报错在所有TFTP 路径下呈现一致（固件升级 / 固件备份 / 平台设置 / 3D 模型）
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
                _                                    => "LangResUnknownError",
            };

            // When no resource provider is set, or the lookup returns no string, the key itself
            // becomes the message. For example, a DiskFull error for app.bin with no provider
            // gives "LangResTftpDiskFull". {fileName} is filled with the transfer's file name, or
            // with an empty string.
            var baseMessage = (MotionHost.Core.ResourcesProvider.GetResource?.Invoke(resourceKey) as string
                               ?? resourceKey) // 兜底用key原文
                              .Replace("{fileName}", fileName ?? string.Empty);

            // Whether a detail line is added depends on RawMessage, but the text put into that
            // line is DeviceText.
            if (deviceError.RawMessage == null)
            {
                return baseMessage;
            }

            // 单独一行附设备原话。优先用与 OneWay 一致的"设备返回: {detail}"文案。
            var detailFormat =
                MotionHost.Core.ResourcesProvider.GetResource?.Invoke("LangResTftpDeviceSaid") as string
                ?? "设备返回: {detail}";

            // For example, a FileLocked error whose device text is "busy" gives the localized
            // locked message, then a newline, then "设备返回: busy" when no resource is found.
            return baseMessage + Environment.NewLine + detailFormat.Replace("{detail}", deviceError.DeviceText);
        }

        /// <summary>
        /// 完成下载/导出/更新，通知 SuccessfullyCompleted
        /// </summary>
        private void RaiseSuccessfullyCompleted()
        {
            try
            {
                // Runs on whichever thread completes the transfer: the TFTP finish callback for
                // uploads, a thread-pool task for exports.
                SuccessfullyCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // 吞掉上层回调抛出的异常，否则传输这一层永远不会结束
            }
        }

        // 保存流到文件 - 确保文件正确释放
        private static async Task SaveStreamToFileAsync(Stream inputStream, string outputFilePath)
        {
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));

            if (string.IsNullOrWhiteSpace(outputFilePath))
                throw new ArgumentException("Output file path cannot be empty", nameof(outputFilePath));

            // 确保目录存在
            var directory = Path.GetDirectoryName(outputFilePath);
            // For a bare file name GetDirectoryName yields an empty string, so nothing is created
            // and the file lands in the current directory.
            if (!Directory.Exists(directory) && !string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // 以独占方式创建和打开文件
            var fileStream = new FileStream(
                outputFilePath,
                FileMode.Create,        // 创建新文件，覆盖已存在文件
                FileAccess.Write,       // 写访问权限
                FileShare.None,         // 独占访问 - 阻止其他进程访问
                bufferSize: 81920,      // 80KB缓冲区
                FileOptions.SequentialScan // 文件顺序访问
            );

            // 确保FileStream被正确释放
            await using (fileStream)
            {
                // 重置输入流位置到开始
                if (inputStream != null && inputStream.CanSeek && inputStream.Position > 0)
                {
                    // After a download the MemoryStream position sits at its end. Without this
                    // rewind, CopyToAsync would copy nothing and leave an empty file.
                    inputStream.Seek(0, SeekOrigin.Begin);
                }
                await inputStream!.CopyToAsync(fileStream, 81920);
                // Flush(true) also pushes the operating system's buffers to the disk before the
                // stream is closed.
                fileStream.Flush(true); // 强制刷新到磁盘

                // FileStream会在using结束后自动Dispose和关闭
            }

            // 文件已自动关闭和释放
        }

        /// <summary>
        /// 传输过程的进度
        /// </summary>
        private void Transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            // One handler is shared by upload and export, so TransferredBytes always reflects
            // whichever transfer reported last.
            TransferredBytes = progress.TransferredBytes;
            try
            {
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // 上层进度回调的异常不能中断传输循环
            }
        }
    }
}
