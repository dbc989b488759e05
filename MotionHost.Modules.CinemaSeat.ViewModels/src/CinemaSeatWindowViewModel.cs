/*
 * Mirrors a seat client's state into bindable properties for a 4 × 6 seat grid. The constructor
 * builds one SeatItem per seat. Each item is shared between the row list used for display and a
 * flat array ordered like the frame's seat states. The constructor then starts a timer that polls
 * the client. When a UI dispatcher exists, each refresh is pushed through it, so property changes
 * are raised on the UI side.
 */
using MotionHost.Core;
using MotionHost.ViewModels;
using System.Text;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院座位状态窗口的 ViewModel，4 行 × 6 个座位呈方阵展示。
/// </summary>
public class CinemaSeatWindowViewModel : ViewModelBase, IDisposable
{
    private const int RefreshIntervalMs = 100;

    private readonly CinemaSeatClient _client;
    private readonly Timer _refreshTimer;

    /// <summary>
    /// Flat lookup with one slot per seat, filled by SeatItem.Index, so slot i matches seat state i
    /// of a frame.
    /// </summary>
    private readonly SeatItem[] _seats = new SeatItem[SeatFrame.SeatCount];

    private bool _isOnline;
    private ulong _heartBeat;
    private long _frameCount;
    private long _discardedCount;
    private int _abnormalCount;
    private string _abnormalSeats = string.Empty;
    private SeatState _overallState;

    public CinemaSeatWindowViewModel(CinemaSeatClient client)
    {
        _client = client;

        var rows = new List<SeatRow>(SeatFrame.RowCount);
        for (var r = 1; r <= SeatFrame.RowCount; r++)
        {
            var cells = new List<SeatItem>(SeatFrame.SeatsPerRow);
            for (var s = 1; s <= SeatFrame.SeatsPerRow; s++)
            {
                var item = new SeatItem(r, s);
                // The same instance goes into both _seats and the row, so writing State through
                // the array updates the grid. For example, row 2, seat 3 lands at (2-1)*6+(3-1)=8.
                _seats[item.Index] = item;
                cells.Add(item);
            }
            rows.Add(new SeatRow(r, cells));
        }
        Rows = rows;

        // The System.Threading.Timer callback runs on a thread-pool thread, first after 100 ms and
        // then every 100 ms until Dispose.
        _refreshTimer = new Timer(_ => RefreshOnUI(), null,
            TimeSpan.FromMilliseconds(RefreshIntervalMs),
            TimeSpan.FromMilliseconds(RefreshIntervalMs));
    }

    #region 视图绑定属性

    /// <summary>四排座位，按行主序。</summary>
    public IReadOnlyList<SeatRow> Rows { get; }

    /// <summary>是否启用 UDP 监听（允许在界面直接关闭/重启监听）。</summary>
    public bool IsEnable
    {
        get => _client.IsEnable;
        set
        {
            // Setting the current value again neither touches the client nor raises a
            // notification.
            if (_client.IsEnable == value) return;
            _client.IsEnable = value;
            OnPropertyChanged();
        }
    }

    /// <summary>当前是否仍在接收 PLC 数据（超时则视为离线）。</summary>
    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            if (_isOnline == value) return;
            _isOnline = value;
            OnPropertyChanged();
        }
    }

    /// <summary>64 位心跳计数器。</summary>
    public ulong HeartBeat
    {
        get => _heartBeat;
        private set
        {
            if (_heartBeat == value) return;
            _heartBeat = value;
            OnPropertyChanged();
        }
    }

    /// <summary>已接收帧数。</summary>
    public long FrameCount
    {
        get => _frameCount;
        private set
        {
            if (_frameCount == value) return;
            _frameCount = value;
            OnPropertyChanged();
        }
    }

    /// <summary>被源地址过滤丢弃的上送次数。</summary>
    public long DiscardedCount
    {
        get => _discardedCount;
        private set
        {
            if (_discardedCount == value) return;
            _discardedCount = value;
            OnPropertyChanged();
        }
    }

    /// <summary>异常状态的座位数。</summary>
    public int AbnormalCount
    {
        get => _abnormalCount;
        private set
        {
            if (_abnormalCount == value) return;
            _abnormalCount = value;
            OnPropertyChanged();
        }
    }

    /// <summary>处于异常状态的座位编号摘要，如「1-2, 1-4」。</summary>
    public string AbnormalSeats
    {
        get => _abnormalSeats;
        private set
        {
            if (string.Equals(_abnormalSeats, value, StringComparison.Ordinal)) return;
            _abnormalSeats = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 汇总状态。
    /// </summary>
    public SeatState OverallState
    {
        get => _overallState;
        private set
        {
            if (_overallState == value) return;
            _overallState = value;
            // HasAbnormal is computed from OverallState, so it has to be announced whenever
            // OverallState changes.
            OnPropertyChanged(nameof(HasAbnormal));
            OnPropertyChanged();
        }
    }

    /// <summary>是否存在异常（用于显眼提示）。</summary>
    public bool HasAbnormal => OverallState == SeatState.Abnormal;

    /// <summary>当前监听的网络摘要。</summary>
    public string Endpoint
    {
        get
        {
            // Read afresh on each get, and no change notification is raised here. With source
            // filtering on it shows the PLC address and port, an arrow, and the local port;
            // otherwise it shows only ":" and the local port.
            var settings = CinemaSeatSettings.Default;
            return settings.FilterBySource
                ? $"{settings.PlcIp}:{settings.PlcPort} → :{settings.LocalPort}"
                : $":{settings.LocalPort}";
        }
    }

    #endregion

    private void RefreshOnUI()
    {
        // 周期刷新，保证「离线/超时」状态也能及时反映到界面。
        var online = _client.IsOnline;
        // Both values are captured on the timer thread before dispatch, so the update works on one
        // snapshot even if the client replaces it. An offline client yields null.
        var snapshot = online ? _client.Snapshot : null;

        Action update = () =>
        {
            IsOnline = online;
            // The counters are read when the update runs, not when the tick fired, so they can be
            // newer than the captured snapshot.
            FrameCount = _client.FrameCount;
            DiscardedCount = _client.DiscardedCount;

            if (snapshot is null)
            {
                // 离线/超时：全部显示为未知，避免界面冻结在最后一帧。
                foreach (var s in _seats)
                    s.State = SeatState.Unknown;
                OverallState = SeatState.Unknown;
                HeartBeat = 0;
                AbnormalCount = 0;
                AbnormalSeats = string.Empty;
                return;
            }

            var abnormal = 0;
            var sb = new StringBuilder();
            // State i of the snapshot is copied into seat i, so the snapshot must hold at least 24
            // seat states.
            for (var i = 0; i < _seats.Length; i++)
            {
                var state = snapshot.SeatStates[i];
                _seats[i].State = state;

                if (state == SeatState.Abnormal)
                {
                    abnormal++;
                    // Labels are joined with ", "; abnormal seats at indices 1 and 3 give "1-2,
                    // 1-4".
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(_seats[i].Label);
                }
            }

            // This is taken as reported rather than derived from the loop above, so it can
            // disagree with AbnormalCount.
            OverallState = snapshot.OverallState;
            HeartBeat = snapshot.HeartBeat;
            AbnormalCount = abnormal;
            AbnormalSeats = sb.ToString();
        };

        // Without a dispatcher, the update runs directly on the timer thread.
        var dispatch = CrossPlatform.CurrentPlatform.UIDispatcherInvoke;
        if (dispatch != null)
        {
            dispatch(update);
            return;
        }
        update();
    }

    public void Dispose()
    {
        // Only the timer is released; the client passed to the constructor is not disposed here.
        _refreshTimer.Dispose();
    }
}
