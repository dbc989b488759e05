using System;
using System.Diagnostics;
using MotionHost.Script;

namespace MotionHost.Modules.Mtc.ViewModels;

/// <summary>
/// Time-based provider that mimics what an external MTC sender would
/// drive.
///
/// Anchor + rate model: any property change that would alter the
/// playback rate first rebases at the current elapsed time, so a
/// runtime tweak of speed / direction / pause doesn't jump the
/// playhead. <see cref="IsRunning"/> flips set the rate to 0 on
/// pause and back to ±SpeedMultiplier on resume.
/// </summary>
public class SimulatedPositionSource : IPlaybackPositionSource, System.ComponentModel.INotifyPropertyChanged
{
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly object _lock = new();

    // Anchor: at t=_anchorMs, playhead was at _anchorSec.
    private long _anchorMs;
    private double _anchorSec;

    // Current rate in seconds-per-second: 0 when paused, ±SpeedMultiplier
    // when running. Folded into a single number so CurrentSeconds is one
    // straight multiply, no branchy math in the canvas-polling hot path.
    private double _rate;

    public bool IsEnabled => true;
    public bool IsAvailable => true;

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            // Only the flag changes here; activation does not touch the anchor or the rate.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsActive)));
        }
    }

    private bool _isRunning;
    /// <summary>Toggled by Play/Pause. While False the playhead is frozen at the anchor; while True the playhead advances at ±SpeedMultiplier.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            if (_isRunning == value) return;
            _isRunning = value;
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRunning)));
            // The flag is stored before the rebase, and the rebase reads it to choose the new
            // rate.
            RebaseAndApplyRate();
        }
    }

    private bool _isForward = true;
    public bool IsForward
    {
        get => _isForward;
        set
        {
            if (_isForward == value) return;
            _isForward = value;
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsForward)));
            RebaseAndApplyRate();
        }
    }

    private double _speedMultiplier = 1.0;
    public double SpeedMultiplier
    {
        get => _speedMultiplier;
        set
        {
            if (_speedMultiplier == value) return;
            // Changes smaller than 0.0001 are ignored, so tiny float jitter raises no notification
            // and causes no rebase.
            if (Math.Abs(_speedMultiplier - value) < 0.0001) return;
            _speedMultiplier = value;
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(SpeedMultiplier)));
            RebaseAndApplyRate();
        }
    }

    /// <summary>Anchor + rate "rebase" so a velocity change doesn't jump the playhead. Pauses freeze at the current effective playhead; resume continues from there.</summary>
    private void RebaseAndApplyRate()
    {
        lock (_lock)
        {
            // The position must be read with the old anchor and rate before either changes.
            // Example: anchor 10 s at 2000 ms, rate 2, now 3000 ms gives 12 s, which becomes the
            // new anchor at 3000 ms.
            _anchorSec = CurrentSecondsUnlocked();
            _anchorMs = _sw.ElapsedMilliseconds;
            // Pausing keeps the anchor and a rate of 0, so the position stays where it was and
            // resuming continues from that point.
            _rate = _isRunning
                ? (_isForward ? _speedMultiplier : -_speedMultiplier)
                : 0.0;
        }
    }

    private double CurrentSecondsUnlocked()
    {
        // Only whole milliseconds count, so the position moves in steps of rate/1000 seconds, for
        // example 0.002 s per step at a rate of 2.
        long elapsedMs = _sw.ElapsedMilliseconds - _anchorMs;
        return _anchorSec + (elapsedMs / 1000.0 * _rate);
    }

    public event EventHandler Snap;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        this.PropertyChanged?.Invoke(this, eventArgs);
    }

    // ── IPlaybackPositionSource ──────────────────────────────────────────

    public double CurrentSeconds
    {
        get
        {
            lock (_lock) return CurrentSecondsUnlocked();
        }
    }

    public double GetTargetSeconds() => CurrentSeconds;

    public void Seek(double seconds)
    {
        lock (_lock)
        {
            // A seek keeps the current rate, so a running clock continues from the new position in
            // the same direction and at the same speed.
            _anchorSec = seconds;
            _anchorMs = _sw.ElapsedMilliseconds;
        }
    }

    public void Play() => IsRunning = true;
    public void Pause() => IsRunning = false;
}
