/*
 * Status contract for a cinema seat panel: online state, abnormal count and flag, and a summary
 * line, with change notification.
 */
using System.ComponentModel;

namespace MotionHost.AppServices.Status;

public interface ICinemaSeatStatus : IStatusPanel, INotifyPropertyChanged
{
    bool IsOnline { get; }

    /// <summary>累计异常次数。</summary>
    int AbnormalCount { get; }

    /// <summary>是否发生过异常。</summary>
    bool HasAbnormal { get; }

    /// <summary>摘要文本。</summary>
    string SummaryText { get; }
}
