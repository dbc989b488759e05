/*
 * Status contract for an MTC panel: connection, receiving, and time and frame-rate text.
 */
using System.ComponentModel;

namespace MotionHost.AppServices.Status;

public interface IMtcStatus : IStatusPanel, INotifyPropertyChanged
{
    bool IsConnected { get; }

    bool IsReceiving { get; }

    string CurrentTimeText { get; }

    string FrameRateText { get; }
}
