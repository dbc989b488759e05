/*
 * Turns separate MTC time codes into a steady position in seconds. Each Ingest converts hours,
 * minutes, seconds and frames to seconds and stores that value, with the Stopwatch time, as an
 * anchor. CurrentSeconds adds the time passed since the anchor, and holds at the anchor once 250
 * ms pass without a new frame. Ingest compares each new value with that forecast and raises Snap
 * on a jump. MidiService calls Tick once a second to clear the receiving flag, and Reset when the
 * device closes.
 */
using System;
using System.Diagnostics;
using Melanchall.DryWetMidi.Core;
using Serilog;

namespace MotionHost.Modules.Mtc.ViewModels
{
    /// <summary>
    /// Monotonic-clock locked MTC consumer. Every MidiTimeCodeReceived fixes a new anchor; between
    /// frames the Stopwatch extrapolates so the UI always has a monotonic, smooth value even at a
    /// paused timeline.
    /// </summary>
    public sealed class MtcClock
    {
        /// <summary>
        /// For example, a forecast of 10.00 s and an incoming 10.20 s differ by 0.20 s, which is
        /// more than 0.15, so Snap is raised.
        /// </summary>
        private const double SnapThresholdSeconds = 0.15;
        // ~6.3 × the nominal 25/30 Hz frame interval (40ms); comfortably covers USB scheduling jitter.
        private const long StaleThresholdMs = 250;

        /// <summary>
        /// Started when the object is built; every anchor time is a millisecond offset on it.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly object _lock = new();

        private long _anchorMs;
        private double _anchorSec;
        /// <summary>
        /// Used by CurrentTimeCode before the first frame; each Ingest replaces it with the frame's
        /// own rate.
        /// </summary>
        private MidiTimeCodeType _frameRate = MidiTimeCodeType.ThirtyDrop;
        private bool _isReceiving;
        private bool _hasAnchor;

        // Raised when an anchor discontinuity larger than SnapThresholdSeconds comes in.
        public event EventHandler Snap;

        public bool IsReceiving
        {
            get
            {
                // Also checks the anchor's age, so this turns false as soon as 250 ms pass, before
                // Tick clears the flag.
                return _isReceiving && !((_sw.ElapsedMilliseconds - _anchorMs) > StaleThresholdMs);
            }
        }

        public MidiTimeCodeType FrameRate { get { return _frameRate; } }

        public double CurrentSeconds
        {
            get
            {
                lock (_lock)
                {
                    if (!_hasAnchor) return 0d;
                    var elapsedMs = _sw.ElapsedMilliseconds - _anchorMs;
                    // Holds instead of extrapolating. For example, with an anchor of 12.0 s and
                    // 300 ms since then, it returns 12.0, not 12.3.
                    if (elapsedMs > StaleThresholdMs) return _anchorSec;
                    return _anchorSec + (elapsedMs / 1000.0);
                }
            }
        }

        public (int h, int m, int s, int f) CurrentTimeCode
        {
            get
            {
                var sec = CurrentSeconds;
                if (sec < 0) sec = 0;
                var i = (int)sec;
                var fps = FpsOf(_frameRate);
                // For example, 1.5 s at 25 fps gives i=1 and f=12. The clamp keeps f between 0 and
                // the rounded rate minus 1.
                var f = (int)((sec - i) * fps);
                var framesPerSecInt = (int)Math.Round(fps);
                if (f >= framesPerSecInt) f = framesPerSecInt - 1;
                // Hours are not wrapped, so 90000 s gives 25 hours.
                return (i / 3600, (i / 60) % 60, i % 60, f);
            }
        }

        public void Ingest(int hours, int minutes, int seconds, int frames, MidiTimeCodeType type)
        {
            double fps = FpsOf(type);
            // For example, 01:00:10 frame 15 at 25 fps gives 3600 + 10 + 0.6 = 3610.6 s.
            double newSec = hours * 3600.0 + minutes * 60.0 + seconds + (frames / fps);

            bool snapped;
            bool wasColdStart;
            lock (_lock)
            {
                var nowMs = _sw.ElapsedMilliseconds;
                wasColdStart = !_hasAnchor;
                if (_hasAnchor)
                {
                    double extrapolated = _anchorSec + ((nowMs - _anchorMs) / 1000.0);
                    snapped = Math.Abs(newSec - extrapolated) > SnapThresholdSeconds;
                }
                else
                {
                    // The first frame after construction or Reset sets the anchor and never counts
                    // as a snap.
                    snapped = false;
                    _hasAnchor = true;
                }
                _anchorMs = nowMs;
                _anchorSec = newSec;
                _frameRate = type;
                _isReceiving = true;
            }
            // Logging and Snap run after the lock is released, so Snap handlers never run while
            // holding it.
            if (wasColdStart)
                Log.Information("[MtcClock] First ingest — {H:00}:{M:00}:{S:00}:{F:00} type={Type} mtcSec={Sec:F3}", hours, minutes, seconds, frames, type, newSec);
            if (snapped)
            {
                Log.Warning("[MtcClock] SNAP — new mtcSec={Sec:F3} jumped vs extrapolation; raising Snap event.", newSec);
                Snap?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Called by MidiService on a regular cadence (1Hz) to notice data dropout (stale).</summary>
        public void Tick()
        {
            // Does nothing before the first frame or after Reset.
            if (!_hasAnchor) return;
            if ((_sw.ElapsedMilliseconds - _anchorMs) > StaleThresholdMs && _isReceiving)
            {
                Log.Information("[MtcClock] stale → IsReceiving=false (no frame within {Threshold}ms)", StaleThresholdMs);
                _isReceiving = false;
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                if (_hasAnchor) Log.Information("[MtcClock] Reset — anchor cleared.");
                _hasAnchor = false;
                _isReceiving = false;
                _anchorMs = 0;
                _anchorSec = 0;
            }
        }

        /// <summary>
        /// Drop-frame 30 counts as 29.97 for the frame-to-seconds conversion. Any other value is
        /// treated as 30.
        /// </summary>
        public static double FpsOf(MidiTimeCodeType t) => t switch
        {
            MidiTimeCodeType.TwentyFour => 24.0,
            MidiTimeCodeType.TwentyFive => 25.0,
            MidiTimeCodeType.ThirtyDrop => 29.97,
            MidiTimeCodeType.Thirty => 30.0,
            _ => 30.0,
        };
    }
}
