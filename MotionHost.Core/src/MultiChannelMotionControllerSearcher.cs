/*
 * Runs discovery on every network interface that is up, creating one MotionControllerSearcher per
 * interface. Their replies are forwarded as a single event stream during a five-second window
 * tracked by IsSearching. Each Search call tears down the previous searchers, clears conflict
 * tracking and restarts the timeout. Each incoming reply is first checked for base-IP conflicts,
 * then passed through the optional Filter, then re-raised. Conflict state is guarded by a lock,
 * and the timeout returns to the captured synchronization context when one exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Serilog;

namespace MotionHost.Core;

public class MultiChannelMotionControllerSearcher : ViewModelBase, IDisposable
{
    private bool _isSearching;

    private Func<SearchedReceiptDeviceConnectionInfo, bool>? _filter;

    /// <summary>
    /// 广播搜索应答的统一过滤谓词：返回 false 时应答被丢弃。
    /// 为 null 表示不过滤（全量上报）。
    /// </summary>
    public Func<SearchedReceiptDeviceConnectionInfo, bool>? Filter
    {
        get => _filter;
        set
        {
            // Delegate equality compares target and method, so assigning the same method of the
            // same instance again raises nothing.
            if (Equals(_filter, value))
            {
                return;
            }

            _filter = value;
            OnPropertyChanged(nameof(Filter));
        }
    }

    public bool IsSearching
    {
        get => _isSearching;
        private set
        {
            if (_isSearching == value)
            {
                return;
            }

            _isSearching = value;
            OnPropertyChanged(nameof(IsSearching));
        }
    }

    public event EventHandler<SearchedReceiptDeviceConnectionInfo>? FoundOneMotionController;

    /// <summary>
    /// 检测到两台下位机回传相同基站 IP（但设备类型不同）时触发，参数为冲突 IP。
    /// </summary>
    public event EventHandler<string>? DuplicateDeviceIpDetected;

    /// <summary>
    /// Replaced wholesale on each Search, after the previous entries are unsubscribed and disposed.
    /// </summary>
    private List<MotionControllerSearcher> _motionControllerSearchers = new List<MotionControllerSearcher>();

    private readonly object _duplicateIpLock = new object();
    /// <summary>
    /// Maps each base IP to the device type of the first reply that reported it in the current
    /// search.
    /// </summary>
    private readonly Dictionary<string, int> _deviceTypeByBaseIp = new Dictionary<string, int>();
    /// <summary>
    /// Holds base IPs already flagged as conflicting, so each conflict is announced once per
    /// search.
    /// </summary>
    private readonly HashSet<string> _duplicateDeviceIPs = new HashSet<string>();

    /// <summary>
    /// 当前搜索结果中两台下位机回传了相同基站 IP 但设备类型不同的全部 IP。
    /// </summary>
    public IReadOnlyCollection<string> DuplicateDeviceIPs
    {
        get
        {
            lock (_duplicateIpLock)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while replies
                // keep arriving.
                return _duplicateDeviceIPs.ToArray();
            }
        }
    }

    /// <summary>
    /// 当前搜索结果是否存在 IP 冲突（两台下位机回传相同基站 IP 但设备类型不同）。
    /// </summary>
    public bool HasDuplicateDeviceIp
    {
        get
        {
            lock (_duplicateIpLock)
            {
                return _duplicateDeviceIPs.Count > 0;
            }
        }
    }

    internal void DetectDuplicateDeviceIp(SearchedReceiptDeviceConnectionInfo receipt)
    {
        // Replies with a blank base IP are never tracked and can never produce a conflict.
        string baseIP = receipt.MotionBaseIP;
        if (string.IsNullOrWhiteSpace(baseIP))
        {
            return;
        }

        bool newlyDetected;
        int firstType;
        lock (_duplicateIpLock)
        {
            if (!_deviceTypeByBaseIp.TryGetValue(baseIP, out firstType))
            {
                _deviceTypeByBaseIp[baseIP] = receipt.DeviceType;
                return;
            }

            if (firstType == receipt.DeviceType)
            {
                return;
            }

            newlyDetected = _duplicateDeviceIPs.Add(baseIP);
            if (!newlyDetected)
            {
                return;
            }
        }

        // Logging and events run after the lock is released, so handlers never execute while
        // holding it.
        Log.Warning("检测到 IP 冲突: {Ip} 被多台下位机同时使用 —— DeviceType {Type1} 与 {Type2} 都用这个 IP 应答了广播搜索",
            baseIP, firstType, receipt.DeviceType);
        OnPropertyChanged(nameof(DuplicateDeviceIPs));
        OnPropertyChanged(nameof(HasDuplicateDeviceIp));
        DuplicateDeviceIpDetected?.Invoke(this, baseIP);
    }

    CancellationTokenSource? _searchTimeoutCts;

    public void Search()
    {
        Log.Information("Starting broadcast search");

        // Unsubscribing before disposal keeps replies from old searchers out of the new search.
        foreach (MotionControllerSearcher searcher in _motionControllerSearchers)
        {
            searcher.FoundOneMotionController -= MotionControllerSearcherFoundOneMotionController;
            searcher.Dispose();
        }

        // Every interface that is up gets a searcher, including one without IPv4, whose searcher
        // stays idle.
        _motionControllerSearchers = NetworkInterface.GetAllNetworkInterfaces()
            .Where(v => v.OperationalStatus == OperationalStatus.Up)
            .Select(v => new MotionControllerSearcher(v))
            .ToList();

        lock (_duplicateIpLock)
        {
            _deviceTypeByBaseIp.Clear();
            _duplicateDeviceIPs.Clear();
        }
        OnPropertyChanged(nameof(DuplicateDeviceIPs));
        OnPropertyChanged(nameof(HasDuplicateDeviceIp));

        // Cancelling the previous timeout keeps its pending task from clearing IsSearching in the
        // middle of this new search.
        _searchTimeoutCts?.Cancel();
        _searchTimeoutCts?.Dispose();
        _searchTimeoutCts = new CancellationTokenSource();
        CancellationToken token = _searchTimeoutCts.Token;
        // Captured on the calling thread so the timeout can reset IsSearching on that context,
        // such as a UI thread.
        SynchronizationContext? uiContext = System.Threading.SynchronizationContext.Current;

        // Set before subscribing, so the handler does not drop replies that arrive immediately.
        IsSearching = true;
        foreach (MotionControllerSearcher searcher in _motionControllerSearchers)
        {
            searcher.FoundOneMotionController += MotionControllerSearcherFoundOneMotionController;
            // If a searcher's client is not open yet, this call sends nothing, and the searcher's
            // Opened handler sends the probe later.
            searcher.Search();
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The search window is 5000 ms. Cancellation by a newer Search or by Dispose
                // returns without touching IsSearching.
                await Task.Delay(5000, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (uiContext != null)
            {
                uiContext.Post(_ => IsSearching = false, null);
            }
            else
            {
                IsSearching = false;
            }
        });
    }

    private void MotionControllerSearcherFoundOneMotionController(object? sender, SearchedReceiptDeviceConnectionInfo e)
    {
        // 结束后到达的迟到报文不应再推送给调用方。
        if (!IsSearching)
        {
            return;
        }
        // Conflict detection runs before the filter, so replies the filter rejects still count
        // toward DuplicateDeviceIPs.
        DetectDuplicateDeviceIp(e);
        // Read once into a local, so a concurrent Filter change cannot swap the delegate between
        // the null check and the call.
        System.Func<SearchedReceiptDeviceConnectionInfo, bool>? filter = Filter;
        if (filter != null && !filter(e))
        {
            return;
        }
        FoundOneMotionController?.Invoke(this, e);
    }

    public void Dispose()
    {
        // Cancelling first makes the pending timeout task exit without changing IsSearching.
        _searchTimeoutCts?.Cancel();
        _searchTimeoutCts?.Dispose();
        _searchTimeoutCts = null;

        foreach (MotionControllerSearcher searcher in _motionControllerSearchers)
        {
            searcher.Dispose();
        }
    }
}
