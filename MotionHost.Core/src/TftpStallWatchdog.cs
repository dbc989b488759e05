using System;
using System.Threading;
using System.Threading.Tasks;
using Tftp.Net;

namespace MotionHost.Core
{
    /// <summary>
    /// Ends the wait for a TFTP transfer that has gone quiet. Every OnProgress of the transfer
    /// restarts the clock; once OnFinished or OnError has come the clock stops and the wait lasts
    /// until the caller's own signal. Create it before Start so the first block is seen, and
    /// dispose it to unhook it from the transfer.
    /// </summary>
    internal sealed class TftpStallWatchdog : IDisposable
    {
        /// <summary>
        /// No progress, finish or error for this long counts as a stall. It is longer than the
        /// transfer's own give-up point at the settings the callers use (3 retries of 5 seconds,
        /// about 20 seconds), so a device that stops answering is normally reported by the
        /// transfer's own timeout; the watchdog ends the wait for a transfer that never reports.
        /// </summary>
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        private readonly ITftpTransfer _transfer;
        private long _lastActivityTick;
        private long _transferredBytes;
        private volatile bool _ended;

        public TftpStallWatchdog(ITftpTransfer transfer)
        {
            _transfer = transfer;
            // The clock starts here, so a transfer that never gets its first answer also stalls.
            _lastActivityTick = Environment.TickCount64;
            transfer.OnProgress += Transfer_OnProgress;
            transfer.OnFinished += Transfer_OnFinished;
            transfer.OnError += Transfer_OnError;
        }

        /// <summary>
        /// Waits for <paramref name="done"/>, which the caller's finish and error handlers set.
        /// False when the transfer stalled first; the caller then fails it with
        /// <see cref="BuildStallError"/>.
        /// </summary>
        public bool Wait(ManualResetEventSlim done)
        {
            while (!_ended)
            {
                var remaining = Remaining();
                if (remaining <= TimeSpan.Zero)
                {
                    return false;
                }
                if (done.Wait(remaining))
                {
                    return true;
                }
            }
            // The transfer has reported; the caller's handler sets the signal.
            done.Wait();
            return true;
        }

        /// <inheritdoc cref="Wait(ManualResetEventSlim)"/>
        public bool Wait(WaitHandle done)
        {
            while (!_ended)
            {
                var remaining = Remaining();
                if (remaining <= TimeSpan.Zero)
                {
                    return false;
                }
                if (done.WaitOne(remaining))
                {
                    return true;
                }
            }
            done.WaitOne();
            return true;
        }

        /// <summary>
        /// Waits for <paramref name="done"/>, the task the caller's handlers complete. True once it
        /// has completed; a faulted task rethrows its exception here. False when the transfer
        /// stalled first. After the transfer has reported, the wait lasts as long as the task, so
        /// work the finish handler still does (saving a download) is never cut short.
        /// </summary>
        public async Task<bool> WaitAsync(Task done)
        {
            while (!_ended)
            {
                var remaining = Remaining();
                if (remaining <= TimeSpan.Zero)
                {
                    return false;
                }
                try
                {
                    await done.WaitAsync(remaining).ConfigureAwait(false);
                    return true;
                }
                catch (TimeoutException) when (!done.IsCompleted)
                {
                    // Only this slice ran out; progress may have restarted the clock meanwhile.
                }
            }
            await done.ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// The error a stalled transfer is failed with. A network error, not a device error
        /// packet, so it is never taken for a missing file.
        /// </summary>
        public TftpTransferError BuildStallError()
        {
            return new NetworkError(new TimeoutException(
                $"TFTP transfer of {_transfer.Filename} stalled: no answer for {StallTimeout.TotalSeconds:0} s after {Interlocked.Read(ref _transferredBytes)} bytes"));
        }

        private TimeSpan Remaining()
        {
            var idleMs = Environment.TickCount64 - Interlocked.Read(ref _lastActivityTick);
            return StallTimeout - TimeSpan.FromMilliseconds(idleMs);
        }

        private void Transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            Interlocked.Exchange(ref _transferredBytes, progress.TransferredBytes);
            Interlocked.Exchange(ref _lastActivityTick, Environment.TickCount64);
        }

        private void Transfer_OnFinished(ITftpTransfer transfer)
        {
            _ended = true;
        }

        private void Transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            _ended = true;
        }

        public void Dispose()
        {
            _transfer.OnProgress -= Transfer_OnProgress;
            _transfer.OnFinished -= Transfer_OnFinished;
            _transfer.OnError -= Transfer_OnError;
        }
    }
}
