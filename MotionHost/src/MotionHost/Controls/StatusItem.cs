/*
 * Wraps an eState for display and exposes its converted text as StatusStr, announcing that text
 * again whenever the state changes or RaiseStatusStrChanged is called.
 */
using System.Windows;
using MotionHost.Core;
using MotionHost.Core.Enums;

namespace MotionHost.Controls;

public class StatusItem : ViewModelBase
{
    private eState _status;

    public StatusItem(eState status)
    {
        Status = status;
    }

    public eState Status
    {
        get => field;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged(nameof(StatusStr));
            OnPropertyChanged();
        }
    }

    public string StatusStr => StatusWordConverter.StatusWordToString(Status);

    public void RaiseStatusStrChanged()
    {
        OnPropertyChanged(nameof(StatusStr));
    }
}
