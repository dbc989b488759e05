using Serilog;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MotionHost.Core
{
    /// <summary>
    /// Serializes TFTP channel acquisition per device endpoint, process-wide.
    /// A new request while a transfer is still in flight makes the device answer with
    /// "Another TFTP operation is in progress"; a short <see cref="Cooldown"/> after each
    /// transfer keeps the next one clear of the device closing its channel.
    /// </summary>
    internal static class TftpGate
    {
        /// <summary>
        /// Per-device state shared by all callers of the same IP. The semaphore admits one session
        /// at a time.
        /// </summary>
        internal sealed class DeviceSlot
        {
            // Touched only while holding the semaphore.
            public long NextAllowedTick;

            // Who currently holds this device's channel, for diagnostics only.
            public volatile string? HolderPurpose;
            public long HolderSinceTick;
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Keys compare case-insensitively; differently cased spellings of one host share a slot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DeviceSlot> Slots =
            new ConcurrentDictionary<string, DeviceSlot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Pause kept between two transfers on the same device.</summary>
        public static TimeSpan Cooldown { get; set; } = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Settable process-wide; a change affects every later Enter call without a timeout of its
        /// own.
        /// </summary>
        public static TimeSpan DefaultAcquireTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Above this the guarded operation is considered to have stalled (an unresponsive
        /// file or device holds the channel) and is worth a warning on its own.
        /// </summary>
        private const long SlowAcquireMs = 1000;
        private const long SlowHoldMs = 3000;

        /// <summary>
        /// Names the transfer that won the slot so a timed-out waiter can say what it was
        /// waiting behind, instead of a bare "channel occupied".
        /// </summary>
        private static string DescribeHolder(DeviceSlot slot)
        {
            var purpose = slot.HolderPurpose;
            if (purpose is null) return "当前没有登记持有者";
            // Example: a holder that started 4500 ms ago prints as 4.5 seconds.
            var heldMs = Environment.TickCount64 - Interlocked.Read(ref slot.HolderSinceTick);
            return $"当前持有者: {purpose}, 已持有 {heldMs / 1000.0:0.#} 秒";
        }

        /// <param name="acquireTimeout">Null means <see cref="DefaultAcquireTimeout"/>.</param>
        /// <exception cref="TimeoutException">Another operation held the channel for too long.</exception>
        public static Session Enter(string deviceIp, string purpose, TimeSpan? acquireTimeout = null)
        {
            // A null IP maps to the empty-string slot instead of throwing.
            deviceIp ??= string.Empty;
            var slot = Slots.GetOrAdd(deviceIp, _ => new DeviceSlot());
            var timeout = acquireTimeout ?? DefaultAcquireTimeout;

            long waitStarted = Environment.TickCount64;
            // On timeout no session exists, so nothing is released; the holder description comes
            // from the slot as it is then.
            if (!slot.Semaphore.Wait(timeout))
            {
                var holder = DescribeHolder(slot);
                Log.Warning(
                    "TFTP 闸门等待超时: 设备 {Ip}, 用途 {Purpose}, 等了 {Waited:0} 秒, {Holder}",
                    deviceIp, purpose, (Environment.TickCount64 - waitStarted) / 1000.0, holder);
                throw new TimeoutException(
                    $"另一个 TFTP 操作正在占用设备 {deviceIp}, 等待 {timeout.TotalSeconds:0.#} 秒后放弃 ({purpose})。{holder}");
            }
            // Wait time is measured in milliseconds; at 1000 ms or more a warning is logged.
            LogAcquired(deviceIp, purpose, Environment.TickCount64 - waitStarted);
            return new Session(slot, deviceIp, purpose);
        }

        /// <inheritdoc cref="Enter"/>
        public static async Task<Session> EnterAsync(string deviceIp, string purpose, TimeSpan? acquireTimeout = null)
        {
            deviceIp ??= string.Empty;
            var slot = Slots.GetOrAdd(deviceIp, _ => new DeviceSlot());
            var timeout = acquireTimeout ?? DefaultAcquireTimeout;

            long waitStarted = Environment.TickCount64;
            if (!await slot.Semaphore.WaitAsync(timeout).ConfigureAwait(false))
            {
                var holder = DescribeHolder(slot);
                Log.Warning(
                    "TFTP 闸门等待超时: 设备 {Ip}, 用途 {Purpose}, 等了 {Waited:0} 秒, {Holder}",
                    deviceIp, purpose, (Environment.TickCount64 - waitStarted) / 1000.0, holder);
                throw new TimeoutException(
                    $"另一个 TFTP 操作正在占用设备 {deviceIp}, 等待 {timeout.TotalSeconds:0.#} 秒后放弃 ({purpose})。{holder}");
            }
            LogAcquired(deviceIp, purpose, Environment.TickCount64 - waitStarted);
            return new Session(slot, deviceIp, purpose);
        }

        private static void LogAcquired(string deviceIp, string purpose, long waitedMs)
        {
            if (waitedMs >= SlowAcquireMs)
            {
                Log.Warning(
                    "TFTP 闸门等待 {Waited:0}ms 才取得: 设备 {Ip}, 用途 {Purpose}; 线程池排队延迟 {PoolLatency:0}ms",
                    waitedMs, deviceIp, purpose, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
            }
        }

        /// <summary>One acquirer at a time for one device; dispose to release and open the cooldown window.</summary>
        internal sealed class Session : IDisposable
        {
            private readonly DeviceSlot _slot;
            private readonly string _deviceIp;
            private readonly string _purpose;
            private bool _disposed;

            internal Session(DeviceSlot slot, string deviceIp, string purpose)
            {
                _slot = slot;
                _deviceIp = deviceIp;
                _purpose = purpose;
                // Holder details are written only after the semaphore is held, so they describe
                // the current owner.
                slot.HolderPurpose = purpose;
                Interlocked.Exchange(ref slot.HolderSinceTick, Environment.TickCount64);
            }

            /// <summary>
            /// Runs one synchronous transfer inside the cooldown window: waits for it to open,
            /// runs the transfer, then restarts the window.
            /// </summary>
            public void RunTransfer(Action transfer)
            {
                // Waits before the transfer, so consecutive transfers in one session are also kept
                // apart by the cooldown.
                WaitTurn();
                try
                {
                    transfer();
                }
                finally
                {
                    // Restarted even when the transfer throws, so a failed request still gets its
                    // pause before the next one.
                    StartCooldown();
                }
            }

            /// <summary>Waits out the post-transfer cooldown. Call only at a point where waiting is acceptable.</summary>
            public void WaitTurn()
            {
                var remainingMs = RemainingCooldownMs();
                if (remainingMs > 0)
                {
                    // The wait never exceeds one cooldown window, so the int cast cannot overflow.
                    Thread.Sleep((int)remainingMs);
                }
            }

            /// <inheritdoc cref="WaitTurn"/>
            public async Task WaitTurnAsync()
            {
                var remainingMs = RemainingCooldownMs();
                if (remainingMs > 0)
                {
                    await Task.Delay((int)remainingMs).ConfigureAwait(false);
                }
            }

            private long RemainingCooldownMs()
            {
                var remaining = _slot.NextAllowedTick - Environment.TickCount64;
                if (remaining <= 0)
                {
                    return 0;
                }
                // Never wait longer than one cooldown window.
                return Math.Min(remaining, (long)Cooldown.TotalMilliseconds);
            }

            private void StartCooldown()
            {
                // Written while the semaphore is held, so there is no race with other sessions.
                _slot.NextAllowedTick = Environment.TickCount64 + (long)Cooldown.TotalMilliseconds;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so the semaphore is released once per session.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // The cooldown starts before release, so the next holder waits out the pause.
                StartCooldown();
                var heldMs = Environment.TickCount64 - Interlocked.Read(ref _slot.HolderSinceTick);
                // Cleared before release so a later waiter never sees a stale holder.
                _slot.HolderPurpose = null;
                if (heldMs >= SlowHoldMs)
                {
                    Log.Warning(
                        "TFTP 闸门长时间持有结束: 设备 {Ip}, 用途 {Purpose}, 持有 {Held:0} 秒; 线程池排队延迟 {PoolLatency:0}ms",
                        _deviceIp, _purpose, heldMs / 1000.0, ThreadPoolLatencyMonitor.Default.LastLatencyMs);
                }
                try
                {
                    _slot.Semaphore.Release();
                }
                catch (SemaphoreFullException ex)
                {
                    Log.Warning(ex, "TftpGate session for {Ip} ({Purpose}) was released more than once", _deviceIp, _purpose);
                }
            }
        }
    }
}
