/*
 * Accumulates per-actuator torque statistics from frames pushed through OnFrame and builds an
 * ActuatorLoadReport on request. Each frame counts toward lost frames and per-state time, then
 * goes to the loaded scope if its state counts as loaded and, separately, to the running or the
 * neutral scope. Each Scope tracks its own sequence continuity and holds six Axis objects. Each
 * Axis keeps running sums, the peak, two torque histograms, one Overload per threshold and
 * one-second buckets for sliding-window RMS. BuildReport reads the totals without resetting them,
 * so it can be called repeatedly during a session.
 */
using MotionHost.Core.Enums;

namespace MotionHost.LoadStatistics;

/// <summary>
/// 单个控制单元的电动缸负载统计引擎. 只接收设备推送的讯息 (<see cref="OnFrame"/>), 不访问硬件, 不依赖线程.
/// </summary>
public sealed partial class ActuatorLoadRecorder
{
    public const int ActuatorCount = 6;
    /// <summary>每帧时长 (秒).</summary>
    public const double FrameSeconds = 0.01;

    /// <summary>分布直方图的扭矩区间宽度(%额定).</summary>
    public const double TorqueBinWidth = 10;
    /// <summary>
    /// 31 bins of 10% cover 0–300%, and the last bin also takes everything above 300%.
    /// </summary>
    public const int TorqueBinCount = 31;
    /// <summary>按速度切的直方图: 速度区间宽度(%缸最大速度).</summary>
    public const double SpeedBinWidth = 10;
    /// <summary>
    /// Speed bin indices must lie in 0..11; Axis.Add leaves a frame out of the speed histogram when
    /// its index is negative.
    /// </summary>
    public const int SpeedBinCount = 12;

    /// <summary>序号间隔 1~5 视为连续 (允许偶发丢帧).</summary>
    private const uint MaxContinuousSequenceGap = 5;
    /// <summary>超过这个量级直接判间断.</summary>
    private const uint MaxPlausibleSequenceGap = 100_000;
    /// <summary>滑窗 RMS 每个桶的帧数 (1 s).</summary>
    private const int FramesPerBucket = 100;

    /// <summary>
    /// False until the first frame, so the first frame never adds lost frames.
    /// </summary>
    private bool _hasPrev;
    private uint _prevSequence;
    /// <summary>
    /// Counts every frame in every state and serves as the time axis for peak times.
    /// </summary>
    private long _sessionFrame;

    public ActuatorLoadRecorder(DateTime sessionStart) => SessionStart = sessionStart;

    public DateTime SessionStart { get; }
    public long ReceivedFrames { get; private set; }
    public long LostFrames { get; private set; }

    /// <summary>没收过一包带载讯息就不需要出报告.</summary>
    public bool HasLoadedData => _loaded.Frames > 0;

    /// <summary>
    /// 带载: 平台离开底位由缸撑着 (上升 ... 保持, 以及运动冻结). Loaded covers the running and
    /// neutral states as well, so the loaded scope is a superset of the running and neutral scopes.
    /// </summary>
    public static bool IsLoaded(eState state) => state is (>= eState.STATE_Ascending and <= eState.STATE_Holding) or eState.STATE_Frozen;
    public static bool IsRunning(eState state) => state == eState.STATE_Running;

    /// <summary>
    /// 讯息到达完成. <paramref name="state"/> 用讯息附的 proc_state.
    /// </summary>
    public void OnFrame(eState state, uint sequence, ReadOnlySpan<float> torquePermille, ReadOnlySpan<float> strokeMm, float maxStrokeVel)
    {
        if (_hasPrev)
        {
            // The subtraction is unsigned, so a wrap from uint.MaxValue to 0 gives a gap of 1. A
            // repeated or backward sequence gives 0 or a huge value, and neither is counted.
            // Example: previous 10, now 13 gives a gap of 3 and adds 2 lost frames. A gap above 5
            // adds nothing.
            var gap = sequence - _prevSequence;
            if (gap is >= 1 and <= MaxContinuousSequenceGap) LostFrames += gap - 1;
        }

        var continuous = _hasPrev && sequence - _prevSequence is >= 1 and <= MaxContinuousSequenceGap;
        _hasPrev = true;
        _prevSequence = sequence;

        ReceivedFrames++;
        // The state's numeric value indexes a 32-slot array, so it must be in 0..31.
        _stateFrames[(int)state]++;

        // Only loaded frames feed the loaded scope; running and neutral frames are counted there as
        // well.
        if (IsLoaded(state)) _loaded.Add(torquePermille, SpeedBins(strokeMm, maxStrokeVel), strokeMm, sequence, _sessionFrame);
        // A frame can enter the loaded scope and one of running or neutral, but never both running
        // and neutral.
        if (IsRunning(state)) _running.Add(torquePermille, SpeedBins(strokeMm, maxStrokeVel), strokeMm, sequence, _sessionFrame);
        else if (state == eState.STATE_Neutral) _neutral.Add(torquePermille, SpeedBins(strokeMm, maxStrokeVel), strokeMm, sequence, _sessionFrame);

        // Advanced after the Adds, so the first frame is at 0 s.
        _sessionFrame++;
    }

    private readonly ActuatorLoadRecorder.Scope _loaded = new();
    private readonly ActuatorLoadRecorder.Scope _running = new();
    private readonly ActuatorLoadRecorder.Scope _neutral = new();
    private readonly long[] _stateFrames = new long[32];
    private readonly float[] _prevStroke = new float[ActuatorCount];

    public ActuatorLoadReport BuildReport(DateTime reportTime)
    {
        var report = new ActuatorLoadReport
        {
            SessionStart = SessionStart,
            ReportTime = reportTime,
            ReceivedFrames = ReceivedFrames,
            LostFrames = LostFrames,
            TorqueBinWidthPercent = TorqueBinWidth,
            SpeedBinWidthPercent = SpeedBinWidth,
            Loaded = _loaded.ToReport(),
            Running = _running.ToReport(),
            Neutral = _neutral.ToReport(),
        };
        // Only states that were seen appear, keyed by enum name; 1500 frames becomes 15 s.
        for (var s = 0; s < _stateFrames.Length; s++)
            if (_stateFrames[s] > 0) report.StateSeconds[((eState)s).ToString()] = _stateFrames[s] * FrameSeconds;
        return report;
    }

    /// <summary>硬过载监视的门槛(%额定), 低→高.</summary>
    public static readonly int[] Thresholds = [100, 150, 200];

    /// <summary>
    /// Windows span 10, 60 and 600 one-second buckets; the largest also sets the bucket ring size.
    /// </summary>
    private static readonly int[] WindowSeconds = [10, 60, 600];

    /// <summary>一个统计口径(带载/运行/中位)的全缸统计.</summary>
    private sealed class Scope
    {
        /// <summary>
        /// Number of frames routed to this scope; it is the denominator for means and overload
        /// ratios.
        /// </summary>
        public long Frames;

        private bool _hasLast;
        private uint _lastSequence;

        public void Add(ReadOnlySpan<float> torque, ReadOnlySpan<int> speedBin, ReadOnlySpan<float> stroke, uint sequence, long sessionFrame)
        {
            // Continuity is judged against the last frame that entered this scope. Leaving the
            // scope for more than five sequence steps and coming back counts as a break, and so
            // does the scope's first frame.
            var delta = sequence - _lastSequence;
            var continuous = _hasLast && delta is >= 1 and <= MaxContinuousSequenceGap;
            _hasLast = true;
            _lastSequence = sequence;

            Frames++;
            // The torque, speed-bin and stroke spans must each hold at least six entries.
            for (var a = 0; a < ActuatorCount; a++)
                _axes[a].Add(torque[a], speedBin[a], stroke[a], continuous, sessionFrame);
        }

        public LoadScopeReport ToReport() => new()
        {
            Seconds = Frames * FrameSeconds,
            Actuators = _axes.Select(a => a.ToReport(Frames)).ToArray(),
        };

        private readonly Axis[] _axes = Enumerable.Range(0, ActuatorCount).Select(_ => new Axis()).ToArray();
    }

    /// <summary>一根缸的统计.</summary>
    private sealed class Axis
    {
        private double _sum;
        private double _sumAbs;
        private double _sumSq;
        private double _peak = -1; // 绝对值峰值, 初值低于任何实际值
        private double _peakAtSeconds;
        private float _peakStroke;

        private readonly long[] _hist = new long[TorqueBinCount];
        /// <summary>按速度区间切的直方图 [速度区间][扭矩区间], 与 <see cref="_hist"/> 同判据.</summary>
        private readonly long[][] _speedHist = Enumerable.Range(0, SpeedBinCount).Select(_ => new long[TorqueBinCount]).ToArray();
        private readonly Overload[] _overloads = Thresholds.Select(t => new Overload(t)).ToArray();

        // 滑窗 RMS, 100 帧(1 s) 一个桶, 桶总数定长.
        private readonly double[] _buckets = new double[ActuatorLoadRecorder.WindowSeconds[^1]];
        private readonly double[] _windowSumSq = new double[ActuatorLoadRecorder.WindowSeconds.Length];
        private readonly double?[] _windowMaxRms = new double?[ActuatorLoadRecorder.WindowSeconds.Length];
        private long _bucketCount;
        private double _bucketSumSq;
        private int _bucketFrames;

        public void Add(float torque, int speedBin, float stroke, bool continuous, long sessionFrame)
        {
            // Only _sum keeps the sign; every other statistic uses the magnitude.
            var abs = Math.Abs((double)torque);
            var sq = abs * abs;

            _sum += torque;
            _sumAbs += abs;
            _sumSq += sq;
            // Strict comparison keeps the first frame that reaches the peak, together with its
            // time and stroke.
            if (abs > _peak)
            {
                _peak = abs;
                _peakAtSeconds = sessionFrame * FrameSeconds;
                _peakStroke = stroke;
            }

            // Example: 47.3 gives bin 4; 350 gives 35, clamped to 30.
            var bin = Math.Min((int)(abs / TorqueBinWidth), TorqueBinCount - 1);
            _hist[bin]++;
            if (speedBin >= 0) _speedHist[speedBin][bin]++;

            foreach (var o in _overloads) o.Add(abs, continuous);

            // Buckets close every 100 frames of this scope, not wall-clock seconds, and a partly
            // filled bucket is not part of any window.
            _bucketSumSq += sq;
            if (++_bucketFrames == FramesPerBucket)
                CloseBucket();
        }

        private void CloseBucket()
        {
            var size = _buckets.Length;
            // The ring holds 600 slots, indexed by the bucket's ordinal modulo 600.
            var slot = (int)(_bucketCount % size);

            for (var i = 0; i < WindowSeconds.Length; i++)
            {
                var n = WindowSeconds[i];
                _windowSumSq[i] += _bucketSumSq;
                // The bucket leaving window n closed n buckets ago. For n = 600 it sits in the
                // slot the new bucket takes, so this subtraction must come before the overwrite
                // below.
                if (_bucketCount >= n)
                    _windowSumSq[i] -= _buckets[(_bucketCount - n) % size];

                // 攒满 n 个桶后才出这个窗口的 RMS
                if (_bucketCount + 1 >= n)
                {
                    // The divisor is n × 100 frames. Max(0, …) stops floating-point drift from
                    // repeated subtraction from going negative before the square root. Example:
                    // for n = 10 the first value comes at _bucketCount 9 and equals sqrt(sum of
                    // 1000 squares / 1000).
                    var rms = Math.Sqrt(Math.Max(0, _windowSumSq[i]) / (n * FramesPerBucket));
                    // A default of -1 lets the first value always win; a window never filled stays
                    // null in the report.
                    if (rms > _windowMaxRms[i].GetValueOrDefault(-1))
                        _windowMaxRms[i] = rms;
                }
            }

            _buckets[slot] = _bucketSumSq;
            _bucketCount++;
            _bucketSumSq = 0;
            _bucketFrames = 0;
        }

        /// <summary>
        /// With zero frames the means and RMS are 0, and Max turns the initial -1 peak into 0. The
        /// histograms are copied so the report does not change as frames keep arriving.
        /// </summary>
        public ActuatorLoadStat ToReport(long frames) => new()
        {
            MeanPercent = frames > 0 ? _sum / frames : 0,
            MeanAbsPercent = frames > 0 ? _sumAbs / frames : 0,
            RmsPercent = frames > 0 ? Math.Sqrt(_sumSq / frames) : 0,
            PeakPercent = Math.Max(0, _peak),
            PeakAtSessionSeconds = _peakAtSeconds,
            PeakStrokeMm = _peakStroke,
            MaxRms10sPercent = _windowMaxRms[0],
            MaxRms60sPercent = _windowMaxRms[1],
            MaxRms600sPercent = _windowMaxRms[2],
            Overloads = _overloads.Select(o => o.ToReport(frames)).ToArray(),
            TorqueHistogram = (long[])_hist.Clone(),
            TorqueSpeedHistogram = _speedHist.Select(r => (long[])r.Clone()).ToArray(),
        };
    }

    /// <summary>单个门槛的硬过载监视.</summary>
    private sealed class Overload
    {

        /// <summary>门槛: 额定扭矩的 %.</summary>
        private int _thresholdPercent;
        /// <summary>超过门槛的累计帧数.</summary>
        private long _frames;
        /// <summary>连在一起的过载帧数.</summary>
        private long _run;
        /// <summary>
        /// Longest run in frames; the report converts it to seconds.
        /// </summary>
        private long _longestRun;
        /// <summary>进入过载状态的次数.</summary>
        private int _episodes;

        public Overload(int thresholdPercent) => _thresholdPercent = thresholdPercent;

        public void Add(double absPercent, bool continuous)
        {
            // A run that spans a break counts as a new episode.
            if (!continuous) _run = 0; // 讯息中断后不知道过载有没有延续, 从下一帧重新计
            // Strictly above: a value equal to the threshold is not an overload. Example for 100
            // with values 120, 130, 90, 150: 3 frames, 2 episodes, longest 2 frames (0.02 s).
            if (absPercent > _thresholdPercent)
            {
                if (_run == 0) _episodes++;
                _run++;
                _frames++;
                if (_run > _longestRun) _longestRun = _run;
            }
            else _run = 0;
        }

        /// <summary>比例的分母为本口径的总帧数.</summary>
        public OverloadStat ToReport(long frames) => new()
        {
            ThresholdPercent = _thresholdPercent,
            Seconds = _frames * FrameSeconds,
            Ratio = frames > 0 ? (double)_frames / frames : 0,
            Episodes = _episodes,
            LongestEpisodeSeconds = _longestRun * FrameSeconds,
        };
    }
}
