/*
 * Base status-panel contract: an enabled flag, with changes announced through
 * INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace MotionHost.AppServices.Status;

public interface IStatusPanel : INotifyPropertyChanged
{
    bool IsEnabled { get; }
}
