/*
 * Sends a firmware image to a device over TFTP and downloads a firmware backup from it, each as an
 * awaitable Task. UploadAsync and ExportAsync both hold a TftpGate session for RemoteIP and build
 * a new TftpClient. Each connects the transfer's progress, finish and error events to a
 * TaskCompletionSource, while a TftpStallWatchdog ends a stalled transfer. Device errors and
 * stalls go through CompleteWithError, which builds the exception, raises OnError and faults the
 * Task. Success raises SuccessfullyCompleted before the Task completes.
 */
using MotionHost.Core.Data;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Tftp.Net;
using static MotionHost.Core.Helpers.RuntimeHelper;

namespace MotionHost.Core
{
    /// <summary>
    /// 固件更新支持类
    /// </summary>
    public class FirmwareUpdater
    {
        /// <summary>
        /// Replaced by each upload or export with a client for that call.
        /// </summary>
        private TftpClient _client;

        /// <summary>
        /// 远程IP
        /// </summary>
        public string RemoteIP { get; set; }

        /// <summary>
        /// TFTP端口
        /// </summary>
        public int TFTPPort { get; set; }

        /// <summary>
        /// 是否固件更新
        /// </summary>
        public bool IsUpdating { get; private set; }

        /// <summary>
        /// 是否固件导出
        /// </summary>
        public bool IsExporting { get; private set; }

        /// <summary>
        /// 已传输字节数
        /// </summary>
        public long TransferredBytes { get; private set; }

        /// <summary>
        /// 总字节数
        /// </summary>
        public long TotalBytes { get; private set; }

        /// <summary>
        /// 成功完成事件
        /// </summary>
        public event EventHandler SuccessfullyCompleted;

        /// <summary>
        /// 进度改变事件
        /// </summary>
        public event EventHandler ProgressChanged;

        /// <summary>
        /// 错误事件
        /// </summary>
        public event EventHandler<string> OnError;

        /// <summary>
        /// 当前平台运动状态提供者。返回值为 <c>null</c> 表示状态未知，此时跳过检查；返回具体状态时
        /// 该状态不允许写入即抛 <see cref="InvalidOperationException"/>。
        /// </summary>
        public Func<MotionHost.Core.Enums.eState> PlatformState { get; set; }


        /// <summary>
        /// 固件上传 异步解耦版
        /// </summary>
        public async Task UploadAsync(string firmwareFile)
        {
            // 写入前检查平台状态：状态已知且不允许写入时直接拒绝
            var _state = PlatformState?.Invoke();
            // A null state means unknown and skips the check. A refusal throws before IsUpdating
            // is set or the gate is entered.
            if (_state != null && !DeviceWritePolicy.IsWriteAllowed(_state.Value))
                throw new InvalidOperationException(DeviceWritePolicy.BuildWriteDeniedMessage(_state.Value));

            IsUpdating = true;
            try
            {
            // The gate session lasts until this block exits, after the transfer has finished,
            // failed or stalled.
            using (var tftp = await TftpGate.EnterAsync(RemoteIP, "firmware upload", TimeSpan.FromSeconds(60)))
            {
                await tftp.WaitTurnAsync();

                // 读取固件文件内容到内存
                await using var fileStream = new FileStream(firmwareFile, FileMode.Open, FileAccess.Read);
                // The whole image is read into memory first, and ReadExactlyAsync throws if the
                // file yields fewer than Length bytes. TotalBytes is set only by uploads.
                var fileContentCache = new byte[fileStream.Length];
                await fileStream.ReadExactlyAsync(fileContentCache);
                TotalBytes = fileStream.Length;

                // IPAddress.Parse throws FormatException when RemoteIP is a host name rather than
                // an address.
                var ip = IPAddress.Parse(RemoteIP);
                _client = new TftpClient(ip, TFTPPort);

                // The device always receives the image as app.bin, whatever the local file is
                // called.
                var transfer = TftpBinaryTransfer.UploadBinary(_client, "app.bin");
                // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on
                // the TFTP callback thread that completes the Task.
                var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                transfer.OnProgress += Transfer_OnProgress;

                // The transfer is disposed and SuccessfullyCompleted is raised before the Task
                // completes. If Dispose throws, the Task faults and no success event is raised.
                transfer.OnFinished += (t) =>
                {
                    try
                    {
                        t.Dispose();
                        RaiseSuccessfullyCompleted();
                        tcs.TrySetResult();
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                };

                transfer.OnError += (t, error) =>
                {
                    CompleteWithError(t, error, tcs);
                };

                // 从内存缓冲区传输
                using var memoryStream = new MemoryStream(fileContentCache);
                // 传输看门狗：设备无应答导致传输停滞时中止传输
                using (var watchdog = new TftpStallWatchdog(transfer))
                {
                    // WaitAsync is given tcs.Task, and a false result is handled as a stall.
                    transfer.Start(memoryStream);
                    if (!await watchdog.WaitAsync(tcs.Task))
                    {
                        // If a callback completed tcs first, TrySetException does nothing and
                        // awaiting returns that earlier outcome.
                        CompleteWithError(transfer, watchdog.BuildStallError(), tcs);
                        await tcs.Task;   // 将传输异常抛给调用方
                    }
                }
            }
            }
            finally { IsUpdating = false; }
        }

        /// <summary>
        /// 固件导出/备份 异步解耦版 (从设备读取并下载到本地)
        /// </summary>
        public async Task ExportAsync(string outputFilePath)
        {
            IsExporting = true;
            try
            {
            using (var tftp = await TftpGate.EnterAsync(RemoteIP, "firmware export", TimeSpan.FromSeconds(60)))
            {
                await tftp.WaitTurnAsync();

                var ip = IPAddress.Parse(RemoteIP);
                _client = new TftpClient(ip, TFTPPort);

                // The backup is downloaded into memory and written to outputFilePath only after
                // the transfer finishes. TotalBytes is not updated.
                var transfer = TftpBinaryTransfer.DownloadBinary(_client, "app_backup.bin");
                var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                // 开启内存流用于存放下载的内容
                var downloadStream = new MemoryStream();

                transfer.OnProgress += Transfer_OnProgress;

                // The file is written on a thread-pool task so the finish callback returns at
                // once. The Task completes only after the write, and a write failure faults it
                // instead of raising SuccessfullyCompleted.
                transfer.OnFinished += (t) =>
                {
                    // 在后台线程写入文件，不阻塞传输回调
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // 写入文件 - 需要等待完成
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
                            t.Dispose();
                            downloadStream.Dispose();
                        }
                    });
                };

                // With missingFileIsBenign set, a device that has no backup file yields
                // FirmwareBackupNotOnDeviceException instead of ApplicationException. A stall
                // below is passed without that flag.
                transfer.OnError += (t, error) =>
                {
                    downloadStream.Dispose();
                    CompleteWithError(t, error, tcs, missingFileIsBenign: true);
                };

                // 下载看门狗：与上传同逻辑
                using (var watchdog = new TftpStallWatchdog(transfer))
                {
                    transfer.Start(downloadStream);
                    if (!await watchdog.WaitAsync(tcs.Task))
                    {
                        downloadStream.Dispose();
                        CompleteWithError(transfer, watchdog.BuildStallError(), tcs);
                        await tcs.Task;
                    }
                }
            }
            }
            finally { IsExporting = false; }
        }

        /// <summary>
        /// 传输失败的统一收口：友好异常 + 错误事件 + 释放传输器 + 结束 Task。
        /// </summary>
        private void CompleteWithError(ITftpTransfer transfer, TftpTransferError error, TaskCompletionSource tcs,
            bool missingFileIsBenign = false)
        {
            Exception ex;
            // The benign case uses the localized text or the built-in fallback. Every other error
            // gets an ApplicationException whose text comes from BuildErrorMessage.
            var deviceClassified = DeviceTftpError.From(error);
            if (missingFileIsBenign && deviceClassified.IsBenignMissingFile)
            {
                // 设备上没有固件备份文件属于正常情况，单独给出异常类型
                ex = new FirmwareBackupNotOnDeviceException(
                    ResourcesProvider.GetResource?.Invoke("LangResFirmwareBackupNotOnDevice") as string
                    ?? "设备上没有固件备份文件。它可能要执行过一次固件导出之后才会生成。");
            }
            else
            {
                ex = new ApplicationException(BuildErrorMessage(deviceClassified, transfer.Filename));
            }

            // OnError subscriber exceptions are swallowed so disposal and faulting the Task still
            // happen. TrySetException leaves an already completed Task unchanged.
            try { OnError?.Invoke(this, error.ToString() ?? string.Empty); } catch { }
            transfer.Dispose();
            tcs.TrySetException(ex);
        }

        /// <summary>
        /// Unknown and any kind not listed share the unknown-error key.
        /// </summary>
        private static string BuildErrorMessage(DeviceTftpError deviceError, string fileName)
        {
            string resKey;
            switch (deviceError.Kind)
            {
                case DeviceTftpErrorKind.PlatformInMotion: resKey = "LangResTftpWriteDeniedInMotion"; break;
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
                case DeviceTftpErrorKind.Unknown: resKey = "LangResUnknownError"; break;
                default: resKey = "LangResUnknownError"; break;
            }

            // Without a resource provider, or when the lookup returns no string, the key is the
            // text: a DiskFull error reads LangResTftpDiskFull.
            string res = (ResourcesProvider.GetResource?.Invoke(resKey) as string) ?? resKey;
            string msg = res.Replace("{fileName}", fileName ?? string.Empty);

            // A device message adds a second line: the LangResTftpDeviceSaid template, or the
            // built-in fallback, with {detail} replaced by DeviceText.
            if (deviceError.RawMessage != null)
            {
                string detailKey = (ResourcesProvider.GetResource?.Invoke("LangResTftpDeviceSaid") as string) ?? "设备返回: {detail}";
                return msg + Environment.NewLine + detailKey.Replace("{detail}", deviceError.DeviceText);
            }
            return msg;
        }

        private void RaiseSuccessfullyCompleted()
        {
            try { SuccessfullyCompleted?.Invoke(this, EventArgs.Empty); } catch { }
        }

        private static async Task SaveStreamToFileAsync(Stream inputStream, string outputFilePath)
        {
            if (inputStream == null)
                throw new ArgumentNullException(nameof(inputStream));
            if (string.IsNullOrWhiteSpace(outputFilePath))
                throw new ArgumentException("Output file path cannot be empty", nameof(outputFilePath));

            // 确保目录存在
            var directory = Path.GetDirectoryName(outputFilePath);
            // For a bare file name GetDirectoryName returns an empty string, so CreateDirectory is
            // skipped and the file goes to the current directory.
            if (!Directory.Exists(directory) && !string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create overwrites an existing file, and FileShare.None keeps other handles
            // out while writing.
            await using (var fileStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, FileOptions.SequentialScan))
            {
                // The download leaves the stream at its end, so without this rewind CopyToAsync
                // would write an empty file.
                if (inputStream != null && inputStream.CanSeek && inputStream.Position > 0)
                {
                    inputStream.Seek(0, SeekOrigin.Begin);
                }

                // 使用异步复制写盘
                await inputStream.CopyToAsync(fileStream, bufferSize: 81920);
                // Flush(true) also pushes the operating system's buffers to disk before the file
                // is closed.
                fileStream.Flush(true);
            }
        }

        /// <summary>
        /// TransferredBytes is updated before ProgressChanged fires, so handlers read the new
        /// count. Their exceptions are swallowed.
        /// </summary>
        private void Transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            TransferredBytes = progress.TransferredBytes;
            try { ProgressChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }
    }
}
