using System;
using System.Threading;
using MotionHost.AppServices.Status;
using MotionHost.Core;
using MotionHost.ViewModels;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院凳状态区的视图模型。
/// 汇总模块开关、在线状态与异常座位数。
/// </summary>
public class CinemaSeatStatusViewModel : ViewModelBase, ICinemaSeatStatus, IDisposable
{
    private readonly CinemaSeatClient _client;
    private readonly Timer _refreshTimer;

    /// <summary>
    /// 状态区状态刷新周期（毫秒）。
    /// <see cref="CinemaSeatClient"/> 的 UDP 数据在网络线程上更新，而绑定属性（<see cref="IsOnline"/> / <see cref="AbnormalCount"/>）
    /// 需在 UI 线程通知变化，故用定时器周期性对账，在 UI 线程统一刷新摘要，与联锁的 100 ms 轮询保持一致。
    /// </summary>
    private const int RefreshIntervalMs = 100;

    public CinemaSeatStatusViewModel(CinemaSeatClient client)
    {
        _client = client;
        _refreshTimer = new Timer(_ => RefreshOnUI(), null,
            TimeSpan.FromMilliseconds(RefreshIntervalMs), TimeSpan.FromMilliseconds(RefreshIntervalMs));
    }

    /// <summary>功能开关。</summary>
    public bool IsEnabled => _client.IsEnable;

    private bool _isOnline;
    /// <summary>在线状态。由定时对账在 UI 线程统一刷新（见 <see cref="RefreshOnUI"/>）。</summary>
    public bool IsOnline { get => _isOnline; private set { if (_isOnline != value) { _isOnline = value; OnPropertyChanged(nameof(SummaryText)); OnPropertyChanged(nameof(IsOnline)); } } }

    private int _abnormalCount;
    /// <summary>异常座位数（由定时对账在 UI 线程刷新）。</summary>
    public int AbnormalCount { get => _abnormalCount; private set { if (_abnormalCount != value) { _abnormalCount = value; OnPropertyChanged(nameof(HasAbnormal)); OnPropertyChanged(nameof(SummaryText)); OnPropertyChanged(nameof(AbnormalCount)); } } }

    /// <summary>存在异常座位。</summary>
    public bool HasAbnormal => AbnormalCount > 0;

    /// <summary>状态区摘要：<c>离线</c> / <c>异常 N 个</c> / <c>全部正常</c>；文案用资源多语言。</summary>
    public string SummaryText
    {
        get
        {
            static string Loc(string key) => CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

            // Offline takes priority, so the abnormal count is never shown while offline.
            if (!IsOnline) return Loc("LangResCinemaSeatOffline");
            if (AbnormalCount != 0) return string.Format(Loc("LangResCinemaSeatAbnormalCount"), AbnormalCount);
            return Loc("LangResCinemaSeatAllNormal");
        }
    }

    /// <summary>
    /// 在定时器线程上拉取最新快照，并经平台的 UI 分发回调切回 UI 线程赋值；
    /// 测试平台无该回调，走直接赋值。
    /// </summary>
    private void RefreshOnUI()
    {
        bool online = _client.IsOnline;
        // The snapshot is ignored when offline, so a stale snapshot left after a timeout never
        // adds to the abnormal count.
        SeatSnapshot? snapshot = online ? _client.Snapshot : null;
        int abnormal = 0;

        if (snapshot is not null)
        {
            foreach (SeatState state in snapshot.SeatStates)
            {
                // Only Abnormal is counted here, whereas the interlock blocks on any state other
                // than Normal, so the two counts can differ.
                if (state == SeatState.Abnormal) abnormal++;
            }
        }

        Action<Action>? onUI = CrossPlatform.CurrentPlatform.UIDispatcherInvoke;
        if (onUI is not null)
        {
            onUI(() =>
            {
                IsOnline = online;
                AbnormalCount = abnormal;
                // IsEnabled has no backing field or change event, so it is re-raised on every tick
                // to keep the binding current.
                OnPropertyChanged(nameof(IsEnabled));
                OnPropertyChanged(nameof(SummaryText));
            });
        }
        else
        {
            IsOnline = online;
            AbnormalCount = abnormal;
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    public void Dispose() => _refreshTimer.Dispose();
}
