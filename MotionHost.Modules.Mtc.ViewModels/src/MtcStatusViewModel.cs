using System;
using System.Threading;
using MotionHost.AppServices.Status;
using MotionHost.Core;
using MotionHost.ViewModels;

namespace MotionHost.Modules.Mtc.ViewModels;

/// <summary>
/// VM for the dedicated MTC input page. Polls the service's clock
/// state every 100 ms and trickles up the results so the layout binds
/// straight to plain properties.
/// </summary>
public class MtcStatusViewModel : ViewModelBase, IMtcStatus, IDisposable
{
    private readonly MidiService _service;
    private readonly Timer _refreshTimer;

    public MtcStatusViewModel(MidiService service)
    {
        _service = service;

        // Forward toggles to raise UI-thread PropertyChanged (the
        // service fires from the DryWetMidi thread).
        _service.PropertyChanged += delegate { RaiseAllOnUI(); };
        // The timer fires on a thread-pool thread every 100 ms, first tick 100 ms after
        // construction, so the time text advances even when the service raises no PropertyChanged.
        _refreshTimer = new Timer(delegate { RaiseAllOnUI(); }, null,
            TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
    }

    public bool IsEnabled => _service.IsEnabled;
    public bool IsConnected => _service.IsConnected;
    public bool IsReceiving => _service.Clock.IsReceiving;

    /// <summary>
    /// "HH:MM:SS:FF" from the cached decoded timecode. Shows placeholder
    /// dashes while not connected, so the UI doesn't read
    /// "00:00:00:00" and look like a real (idle) reading.
    /// </summary>
    public string CurrentTimeText
    {
        get
        {
            if (!IsConnected) return "--:--:--:--";
            var (h, m, s, f) = _service.Clock.CurrentTimeCode;
            return $"{h:00}:{m:00}:{s:00}:{f:00}";
        }
    }

    /// <summary>
    /// Badge text like "29.97 fps" while actively decoding, blank when
    /// not connected or the timecode source has gone silent.
    /// </summary>
    public string FrameRateText
    {
        get
        {
            if (!IsConnected || !IsReceiving) return "";
            double fps = MtcClock.FpsOf(_service.Clock.FrameRate);
            // 29.97 is matched within 0.01 so drop-frame rates keep their decimals; every other
            // rate is truncated, so 24.0 shows "24 fps" and 30.0 shows "30 fps".
            return Math.Abs(fps - 29.97) < 0.01 ? "29.97 fps" : $"{(int)fps} fps";
        }
    }

    private void RaiseAllOnUI()
    {
        void Raise()
        {
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsReceiving));
            OnPropertyChanged(nameof(CurrentTimeText));
            OnPropertyChanged(nameof(FrameRateText));
        }
        // With no UI dispatcher the notifications are raised on the calling thread, which may be
        // the timer or the service's thread.
        if (CrossPlatform.CurrentPlatform.UIDispatcherInvoke is { } invoke) invoke(Raise);
        else Raise();
    }

    /// <summary>
    /// Only the timer is released; the handler on the service's PropertyChanged stays attached.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer.Dispose();
    }
}
