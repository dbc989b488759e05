/*
 * Supplies a target playback time in seconds, with change-notifying state flags and a Snap event.
 */
using System.ComponentModel;

namespace MotionHost.Core.Script
{
    public interface IPlaybackPositionSource : INotifyPropertyChanged
    {
        bool IsActive { get; set; }

        bool IsEnabled { get; }

        bool IsAvailable { get; }

        double GetTargetSeconds();

        event EventHandler Snap;
    }
}
