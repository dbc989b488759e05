/*
 * Reports exception records either by writing each one as a JSON file into a directory or by
 * posting it to an HTTP log server, with the mode fixed in the constructor. Every public entry
 * point first passes records through an in-memory duplicate filter keyed on exception type and
 * stack trace. In HTTP mode a circuit breaker gates each send. Records that are refused, get a
 * non-success reply or throw go into a bounded queue that can mirror itself to disk, and a timer
 * drains that queue in batches of 50 every five seconds. File mode instead caps the directory's
 * total size after each write, and both modes report progress through one status event.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlalin;

public sealed class ExceptionReporter : IDisposable
{
    private readonly OutputMode _mode;
    private readonly string? _outputDir;
    /// <summary>
    /// The HTTP client, breaker, queue and timer stay null in File mode because the constructor
    /// returns before creating them, so the HTTP paths use null-forgiving access only after the
    /// mode check.
    /// </summary>
    private readonly HttpClient? _http;
    private readonly CircuitBreaker? _breaker;
    private readonly LocalQueue? _queue;
    private readonly Timer? _retryTimer;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked so that overlapping timer ticks never run two
    /// queue drains at once.
    /// </summary>
    private int _retryRunning;

    // 异常去重：去重窗口内的同类异常不重复入队/写文件，避免 crash 后磁盘打满
    private readonly Dictionary<long, DateTime> _recentHashes = new();
    private readonly object _dedupLock = new();
    private readonly TimeSpan _dedupWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// This is a soft cap: reaching it only triggers a sweep of expired entries, so entries still
    /// inside the window are kept and the table can grow past 1000.
    /// </summary>
    private const int DedupTableSoftCap = 1000;

    /// <summary>
    /// Reports Closed in File mode, where no breaker exists; reading it can also move an Open
    /// breaker to HalfOpen, through CurrentState.
    /// </summary>
    public CircuitBreaker.State BreakerState => _breaker?.CurrentState ?? CircuitBreaker.State.Closed;
    public int QueueCount => _queue?.Count ?? 0;
    public int QueueMax => _queue?.MaxSize ?? 0;
    public OutputMode Mode => _mode;
    public string? OutputDir => _outputDir;

    /// <summary>
    /// ServerUrl and ApiKey are read on every request, so changing them affects the next send; a
    /// trailing slash on the URL is trimmed before paths are appended.
    /// </summary>
    public string ServerUrl { get; set; } = "http://localhost:5002";
    public string ApiKey { get; set; } = "";
    // File 模式总占用上限（MB），0 = 不限。每次写完检查，超了删最老的。
    public int MaxOutputSizeMb { get; set; } = 20;

    public event Action<string>? StatusChanged;

    // maxQueueSize/persistenceDir 只对 HttpApi 模式生效
    public ExceptionReporter(
        OutputMode mode = OutputMode.File,
        string? outputDir = null,
        int failureThreshold = 5,
        int resetTimeoutSeconds = 120,
        int maxQueueSize = 500,
        string? persistenceDir = null)
    {
        _mode = mode;
        _outputDir = outputDir;

        // In File mode only the directory matters, and the breaker, queue and retry arguments are
        // ignored. A failed CreateDirectory is swallowed, so later writes simply return false.
        if (mode == OutputMode.File)
        {
            if (string.IsNullOrEmpty(outputDir))
                throw new ArgumentException("OutputMode.File requires a non-empty outputDir.", nameof(outputDir));
            try { Directory.CreateDirectory(outputDir); } catch { /* non-fatal */ }
            return;
        }

        // Proxy and redirects are disabled, and the 3-second timeout bounds each attempt so that
        // an unreachable server adds failures to the breaker quickly.
        _http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            EnableMultipleHttp2Connections = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(3),
            // SocketsHttpHandler 默认会隐式决定协议版本，对 HTTP/1.1-only 的 Kestrel 会报
            // “connection unavailable”；RequestVersionExact 强制每次用 1.1，不升级不协商。
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
        };
        _breaker = new CircuitBreaker(failureThreshold, resetTimeoutSeconds);
        _queue = new LocalQueue(maxQueueSize, persistenceDir);
        _breaker.StateChanged += s => StatusChanged?.Invoke($"熔断器状态: {s}");
        // The timer first fires after five seconds and then every five seconds; each tick starts
        // RetryQueueAsync without awaiting it, relying on _retryRunning to reject overlap.
        _retryTimer = new Timer(_ => _ = RetryQueueAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    // 仅 HttpApi 模式探活；File 模式恒成功
    public async Task<(bool ok, string msg)> PingAsync()
    {
        if (_mode == OutputMode.File)
            return (true, "File mode → " + _outputDir);

        try
        {
            // The ping bypasses the breaker and records no result, so it never opens or closes it.
            var resp = await _http!.GetAsync(ServerUrl.TrimEnd('/') + "/api/logs/ping");
            return resp.IsSuccessStatusCode ? (true, $"HTTP {(int)resp.StatusCode}") : (false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<bool> SendAsync(ExceptionLogDto dto)
    {
        // A suppressed duplicate returns false just like a failed send; only the status message
        // tells the two apart.
        if (ShouldDropDuplicate(dto))
        {
            StatusChanged?.Invoke("重复异常已抑制: " + dto.Type);
            return false;
        }

        if (_mode == OutputMode.File)
            return await WriteToFileAsync(dto);

        // While the breaker is open no request is made at all, and the record waits in the queue
        // for RetryQueueAsync.
        if (!_breaker!.AllowRequest())
        {
            _queue!.Enqueue(dto);
            StatusChanged?.Invoke($"熔断中，日志已入队 ({_queue.Count}/{_queue.MaxSize})");
            return false;
        }

        try
        {
            using var req = BuildMessage("api/logs", JsonSerializer.Serialize(dto, ExceptionReporterJson.Default.ExceptionLogDto));
            var resp = await _http!.SendAsync(req);
            if (resp.IsSuccessStatusCode)
            {
                // A success clears the failure count and closes the breaker from either Open or
                // HalfOpen.
                _breaker.RecordSuccess();
                return true;
            }
            // A non-success status is treated exactly like a thrown exception: it counts as a
            // breaker failure and the record is queued for retry.
            _breaker.RecordFailure();
            _queue!.Enqueue(dto);
            StatusChanged?.Invoke($"发送失败 HTTP {(int)resp.StatusCode}, 已入队");
            return false;
        }
        catch (Exception ex)
        {
            _breaker.RecordFailure();
            _queue!.Enqueue(dto);
            StatusChanged?.Invoke("发送异常: " + ex.Message + ", 已入队");
            return false;
        }
    }

    // 不碰 _http——专供崩溃兜底：进程即将被杀，只落盘让下次启动补发，绝不能因为 HTTP 超时卡住进程退出
    public void EnqueueOnly(ExceptionLogDto dto)
    {
        // Filtering here too means a crash loop that repeats the same exception produces one file
        // or queue entry per dedup window.
        if (ShouldDropDuplicate(dto)) return;
        if (_mode == OutputMode.File)
        {
            WriteToFileSync(dto);
            return;
        }
        _queue!.Enqueue(dto);
        StatusChanged?.Invoke($"EnqueueOnly: 仅入队 ({_queue.Count}/{_queue.MaxSize})");
    }

    public async Task<(int sent, int queued)> SendBatchAsync(IEnumerable<ExceptionLogDto> dtos)
    {
        // Each record kept is marked as seen during this filtering, so repeats inside the same
        // batch are dropped too; for example, three identical records leave one.
        var all = dtos.Where(d => !ShouldDropDuplicate(d)).ToList();

        if (_mode == OutputMode.File)
        {
            int written = 0;
            foreach (var d in all)
                if (await WriteToFileAsync(d)) written++;
            return (written, 0);
        }

        // The breaker is checked once for the whole batch, so either every record is queued or
        // sending starts.
        if (!_breaker!.AllowRequest())
        {
            foreach (var d in all)
                _queue!.Enqueue(d);
            StatusChanged?.Invoke($"熔断中，{all.Count} 条已入队");
            return (0, all.Count);
        }

        int sent = 0, queued = 0;
        // Records go out in chunks of 100, so 250 records become chunks of 100, 100 and 50. A
        // failed chunk is recorded and queued, and the later chunks are still attempted in this
        // call.
        for (int i = 0; i < all.Count; i += 100)
        {
            var chunk = all.Skip(i).Take(100).ToList();
            try
            {
                using var req = BuildMessage("api/logs/batch", JsonSerializer.Serialize(chunk, ExceptionReporterJson.Default.ListExceptionLogDto));
                var resp = await _http!.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    _breaker.RecordSuccess();
                    sent += chunk.Count;
                }
                else
                {
                    _breaker.RecordFailure();
                    foreach (var dto in chunk) _queue!.Enqueue(dto);
                    queued += chunk.Count;
                }
            }
            catch
            {
                _breaker.RecordFailure();
                foreach (var dto in chunk) _queue!.Enqueue(dto);
                queued += chunk.Count;
            }
        }
        return (sent, queued);
    }

    /// <summary>
    /// Queued records that were persisted keep their files and are reloaded by the next LocalQueue
    /// built on the same directory.
    /// </summary>
    public void Dispose()
    {
        _retryTimer?.Dispose();
        _http?.Dispose();
    }

    private async Task<bool> WriteToFileAsync(ExceptionLogDto dto)
    {
        if (string.IsNullOrEmpty(_outputDir)) return false;
        try
        {
            // The zero-padded UTC timestamp makes ordinal name order match write order, which the
            // trim step uses to find the oldest files; the GUID keeps names unique within one
            // millisecond.
            var ts = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "Z";
            var name = $"{ts}-{Guid.NewGuid():N}.json";
            var path = Path.Combine(_outputDir, name);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(dto, ExceptionReporterJson.Default.ExceptionLogDto));
            StatusChanged?.Invoke("已写入: " + name);
            TrimOutputDirByTotalSize();
            return true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("File 写盘失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Synchronous variant used by EnqueueOnly so the crash path does no async waiting; any error
    /// just yields false.
    /// </summary>
    private bool WriteToFileSync(ExceptionLogDto dto)
    {
        if (string.IsNullOrEmpty(_outputDir)) return false;
        try
        {
            var ts = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "Z";
            var name = $"{ts}-{Guid.NewGuid():N}.json";
            var path = Path.Combine(_outputDir, name);
            File.WriteAllText(path, JsonSerializer.Serialize(dto, ExceptionReporterJson.Default.ExceptionLogDto));
            TrimOutputDirByTotalSize();
            return true;
        }
        catch { return false; }
    }

    // 按**磁盘总字节数**（实际占用）裁剪 OutputDir——文件数上限不够：单个大异常文件就可能很大。
    // 从最老的开始删，直到总量回到上限内，同时保留至少 1 个文件兜底。
    private void TrimOutputDirByTotalSize()
    {
        if (string.IsNullOrEmpty(_outputDir) || MaxOutputSizeMb <= 0) return;
        try
        {
            var dir = new DirectoryInfo(_outputDir);
            if (!dir.Exists) return;
            var files = dir.GetFiles("*.json").OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
            // With one file or none there is nothing to trim, because the newest file is always
            // kept.
            if (files.Length <= 1) return;
            long maxBytes = MaxOutputSizeMb * 1024L * 1024L;
            long total = files.Sum(f => f.Length);
            if (total <= maxBytes) return;

            int deleted = 0;
            long freed = 0;
            // Stopping one short of the end keeps the newest file even when it alone exceeds the
            // cap. For example, with a 20 MB cap and files of 15, 8 and 4 MB from oldest to
            // newest, the total is 27 MB, so the 15 MB file is deleted, leaving 12 MB, and the
            // loop stops.
            for (int i = 0; i < files.Length - 1; i++)
            {
                if (total <= maxBytes) break;
                var f = files[i];
                // A file that cannot be deleted still counts toward the total, and the loop moves
                // on to the next-oldest file.
                try { var sz = f.Length; f.Delete(); total -= sz; freed += sz; deleted++; } catch { /* skip */ }
            }
            if (deleted > 0)
                StatusChanged?.Invoke($"OutputDir trim: 删 {deleted} 旧文件 ({freed / 1024} KB), 剩 {total / 1024} KB");
        }
        catch { /* non-fatal */ }
    }

    private async Task RetryQueueAsync()
    {
        if (_mode == OutputMode.File || _queue is null || _breaker is null || _http is null) return;
        // Sets the flag only if it was 0; a non-zero previous value means another drain is
        // running, so this tick does nothing.
        if (Interlocked.CompareExchange(ref _retryRunning, 1, 0) != 0) return;
        try
        {
            if (_queue.Count == 0) return;
            // Draining is skipped while the breaker is open. Once the reset timeout passes, this
            // call moves it to HalfOpen, and the batch acts as the trial request.
            if (!_breaker.AllowRequest()) return;

            // Dequeue removes up to 50 records and deletes their files before the send. On failure
            // they are enqueued again as new files at the back of the queue, so their order
            // changes, and a full queue evicts its oldest entries to take them.
            var batch = _queue.Dequeue(50);
            if (batch.Count == 0) return;
            try
            {
                using var req = BuildMessage("api/logs/batch", JsonSerializer.Serialize(batch, ExceptionReporterJson.Default.ListExceptionLogDto));
                var resp = await _http.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    _breaker.RecordSuccess();
                    StatusChanged?.Invoke($"队列重发成功 {batch.Count} 条，剩余 {_queue.Count}");
                }
                else
                {
                    foreach (var dto in batch) _queue.Enqueue(dto);
                    _breaker.RecordFailure();
                }
            }
            catch
            {
                foreach (var dto in batch) _queue.Enqueue(dto);
                _breaker.RecordFailure();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _retryRunning, 0);
        }
    }

    // 同异常类型 + 堆栈哈希在去重窗口内视为重复，不入队不写文件——
    // 防止崩溃循环场景下队列满后打爆磁盘
    private bool ShouldDropDuplicate(ExceptionLogDto dto)
    {
        // The type hash fills the upper 32 bits and the stack-trace hash the lower 32; casting to
        // uint stops sign extension from overwriting the upper half, and a null field hashes as 0.
        // Different exceptions whose hashes collide are treated as duplicates.
        long hash = ((long)(dto.Type?.GetHashCode() ?? 0) << 32) ^ (uint)(dto.StackTrace?.GetHashCode() ?? 0);
        var now = DateTime.UtcNow;
        lock (_dedupLock)
        {
            if (_recentHashes.Count >= DedupTableSoftCap)
            {
                var cutoff = now - _dedupWindow;
                foreach (var k in _recentHashes.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                    _recentHashes.Remove(k);
            }

            // A repeat inside the window does not refresh the stored time. For example, with a
            // first sighting at t=0, a repeat at 3 minutes is dropped, while one at 6 minutes is
            // accepted and becomes the new reference time.
            if (_recentHashes.TryGetValue(hash, out var t) && (now - t) < _dedupWindow)
                return true;
            _recentHashes[hash] = now;
            return false;
        }
    }

    /// <summary>
    /// Builds a POST to ServerUrl plus "/" plus the path, with the JSON sent as UTF-8 bytes and an
    /// explicit charset. The key header is added only when ApiKey is non-empty.
    /// </summary>
    private HttpRequestMessage BuildMessage(string path, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // Version 显式设为 HTTP/1.1
        var msg = new HttpRequestMessage(HttpMethod.Post, ServerUrl.TrimEnd('/') + "/" + path)
        {
            Version = HttpVersion.Version11,
        };
        if (!string.IsNullOrEmpty(ApiKey))
            msg.Headers.TryAddWithoutValidation("X-Api-Key", ApiKey);
        msg.Content = new ByteArrayContent(bytes);
        msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return msg;
    }

    /// <summary>
    /// Closed and HalfOpen allow requests, and Open refuses them. The threshold of consecutive
    /// failures opens the breaker, and the move from Open to HalfOpen happens lazily, only when
    /// AllowRequest or CurrentState runs after the reset timeout. HalfOpen lets any number of
    /// requests through until one result arrives: a success closes the breaker and a failure
    /// reopens it.
    /// </summary>
    public sealed class CircuitBreaker
    {
        public enum State { Closed, Open, HalfOpen }

        private readonly int _failureThreshold;
        private readonly TimeSpan _resetTimeout;
        private readonly object _lock = new();
        private State _state;
        private int _consecutiveFails;
        private DateTime _openedAt;

        public State CurrentState { get { lock (_lock) { Transition(); return _state; } } }
        public event Action<State>? StateChanged;

        public CircuitBreaker(int failureThreshold = 5, int resetTimeoutSeconds = 30)
        {
            _failureThreshold = failureThreshold;
            _resetTimeout = TimeSpan.FromSeconds(resetTimeoutSeconds);
        }

        public bool AllowRequest()
        {
            lock (_lock) { Transition(); return _state is State.Closed or State.HalfOpen; }
        }

        public void RecordSuccess()
        {
            lock (_lock)
            {
                _consecutiveFails = 0;
                if (_state != State.Closed) Set(State.Closed);
            }
        }

        public void RecordFailure()
        {
            lock (_lock)
            {
                _consecutiveFails++;
                // With a threshold of 5, the fifth consecutive failure opens the breaker. In
                // HalfOpen, a single failure reopens it and restarts the timeout from now.
                if (_state == State.HalfOpen || _consecutiveFails >= _failureThreshold)
                {
                    _openedAt = DateTime.UtcNow;
                    Set(State.Open);
                }
            }
        }

        private void Transition()
        {
            if (_state == State.Open && DateTime.UtcNow - _openedAt >= _resetTimeout)
                Set(State.HalfOpen);
        }

        /// <summary>
        /// Setting a state equal to the current one raises nothing. StateChanged handlers run while
        /// the breaker lock is held, and ExceptionReporter forwards them to its own StatusChanged.
        /// </summary>
        private void Set(State next)
        {
            if (_state == next) return;
            _state = next;
            StateChanged?.Invoke(next);
        }
    }

    /// <summary>
    /// A FIFO of records, each paired with the file that mirrors it when a persistence directory is
    /// set. Enqueue writes that file, and both dequeue and eviction delete it, so the directory
    /// tracks the queue and reloads into it at construction.
    /// </summary>
    private sealed class LocalQueue
    {
        private readonly int _maxSize;
        private readonly string? _persistenceDir;
        private readonly Queue<(ExceptionLogDto dto, string? path)> _queue = new();
        private readonly object _lock = new();

        public int Count { get { lock (_lock) return _queue.Count; } }
        public int MaxSize => _maxSize;

        public LocalQueue(int maxSize = 5000, string? persistenceDir = null)
        {
            _maxSize = maxSize;
            _persistenceDir = persistenceDir;
            if (_persistenceDir is not null)
            {
                try { Directory.CreateDirectory(_persistenceDir); } catch { /* non-fatal */ }
                LoadFromDisk();
            }
        }

        private void LoadFromDisk()
        {
            if (_persistenceDir is null) return;
            List<string> files;
            try
            {
                if (!Directory.Exists(_persistenceDir)) return;
                files = Directory.EnumerateFiles(_persistenceDir, "*.json")
                    .OrderBy(p => p, StringComparer.Ordinal)
                    .ToList();
            }
            catch { return; }

            // This runs only from the constructor, before the queue is shared, so it takes no
            // lock. Name order loads the oldest files first, and when there are more files than
            // maxSize the oldest are evicted and deleted, which keeps the newest maxSize records.
            // Unreadable or invalid files are deleted.
            foreach (var p in files)
            {
                if (_queue.Count >= _maxSize)
                {
                    var oldest = _queue.Dequeue();
                    SafeDelete(oldest.path);
                }
                try
                {
                    var json = File.ReadAllText(p);
                    var dto = JsonSerializer.Deserialize(json, ExceptionReporterJson.Default.ExceptionLogDto);
                    if (dto is not null) _queue.Enqueue((dto, p));
                    else SafeDelete(p);
                }
                catch { SafeDelete(p); }
            }
        }

        public void Enqueue(ExceptionLogDto dto)
        {
            lock (_lock)
            {
                // When full, the oldest entry and its file are discarded, so the newest records
                // win.
                if (_queue.Count >= _maxSize)
                {
                    var oldest = _queue.Dequeue();
                    SafeDelete(oldest.path);
                }

                string? path = null;
                if (_persistenceDir is not null)
                {
                    try
                    {
                        var name = $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}Z-{Guid.NewGuid():N}.json";
                        path = Path.Combine(_persistenceDir, name);
                        File.WriteAllText(path, JsonSerializer.Serialize(dto, ExceptionReporterJson.Default.ExceptionLogDto));
                    }
                    catch { path = null; }
                }
                _queue.Enqueue((dto, path));
            }
        }

        public List<ExceptionLogDto> Dequeue(int batchSize = 50)
        {
            lock (_lock)
            {
                var result = new List<ExceptionLogDto>(Math.Min(batchSize, _queue.Count));
                while (result.Count < batchSize && _queue.Count > 0)
                {
                    var (dto, path) = _queue.Dequeue();
                    result.Add(dto);
                    SafeDelete(path);
                }
                return result;
            }
        }

        /// <summary>
        /// Null or empty paths belong to records kept only in memory, and delete errors are ignored
        /// so queue operations never throw on them.
        /// </summary>
        private static void SafeDelete(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { File.Delete(path); } catch { /* non-fatal */ }
        }
    }
}
