using System;
using System.Windows.Media;

namespace MotionHost.Controls;

/// <summary>
/// Gates a per-render visual update to at most a target rate (Hz).
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="System.Windows.Media.CompositionTarget.Rendering"/> callback fires once per WPF
/// presentation frame, which may be 144–240 Hz on high-refresh displays. Periodic visual work
/// does not need to run at that rate. Feed each rendering event to <see cref="IsDue"/>; it
/// returns true only when the <see cref="RenderingEventArgs.RenderingTime"/> frame has advanced
/// by at least the configured interval, and subscribers should skip the body when it returns false.
/// The last update time advances by whole intervals, so the average rate holds without drifting
/// when the render loop stutters.
/// </para>
/// <para>Non-render events always pass without touching the cadence.</para>
/// </remarks>
internal sealed class FrameRateGate
{
    private readonly TimeSpan _interval;
    /// <summary>
    /// MinValue cannot equal a real RenderingTime, so the first rendering event always recomputes;
    /// _lastUpdate starts at zero, so that first elapsed is normally large.
    /// </summary>
    private TimeSpan _frame; // metric clock, starts at min so the first event runs
    private TimeSpan _lastUpdate;
    private bool _isDue = true;

    public FrameRateGate(int hz)
    {
        // 0 = every frame (gate passes and leaves the cadence state untouched).
        _interval = hz > 0 ? TimeSpan.FromSeconds(1.0 / hz) : TimeSpan.Zero;
        _frame = TimeSpan.MinValue;
    }

    /// <summary>True when the current rendering frame is due for a visual update.</summary>
    public bool IsDue(EventArgs e)
    {
        // WPF presentation events only; anything else passes.
        if (_interval == TimeSpan.Zero || e is not RenderingEventArgs rendering)
            return true;

        // RenderingTime repeats when several Rendering callbacks fire for one frame, so only the
        // first evaluates the cadence and the others return the cached verdict, keeping every
        // subscriber of a frame in agreement.
        if (rendering.RenderingTime != _frame)
        {
            _frame = rendering.RenderingTime;

            // Whole intervals only; no back-stuff if the loop stutters.
            var elapsed = _frame - _lastUpdate;
            _isDue = elapsed >= _interval;
            if (_isDue)
                _lastUpdate = elapsed >= _interval * 2 ? _frame : _lastUpdate + _interval;
        }

        return _isDue;
    }
}
