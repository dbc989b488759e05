/*
 * Contract for a change-notifying source that gives a target playback time in seconds and raises
 * Snap.
 */
using System.ComponentModel;
using System.Numerics;

namespace MotionHost.Script;

public interface IPlaybackPositionSource : INotifyPropertyChanged
{
    public bool IsActive { get; set; }

    public bool IsEnabled { get; }

    public bool IsAvailable { get; }

    public double GetTargetSeconds();

    public event EventHandler? Snap;
}
