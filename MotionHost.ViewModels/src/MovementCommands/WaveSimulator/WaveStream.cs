/*
 * Generates a six-axis wave motion stream by summing 20 sine components whose amplitudes follow a
 * sea spectrum around the peak period. The constructor fixes frequencies, per-axis amplitudes and
 * seeded phases. It then picks displacement and angle scales, shrinking them to fit the workspace
 * when asked, and runs a prescan to fill EstimatedPeaks. NextFrame evaluates the same sum at
 * frameIndex·dt, scales it, clamps it to the limits, and records peaks and clamping. It returns
 * rotations first. Reset rewinds time, so the same waveform replays.
 */
using StewartCalc.Core;

namespace MotionHost.ViewModels.MovementCommands.WaveSimulator;

/// <summary>波浪流生成器：20 分量海浪谱谐波叠加，输出顺序 osc=[rx,ry,rz,x,y,z]。
/// 每帧先算无限制真实幅值（保留真实频谱特征），按缩放与工作空间反解后的比例系数统一压缩，再夹紧输出。</summary>
public sealed class WaveStream
{
    // 各自由度幅值上限系数（乘以有效波高）。
    private const double KSurge = 25.0;
    private const double KSway = 30.0;
    private const double KHeave = 70.0;
    private const double KRoll = 4.0;
    private const double KPitch = 2.5;
    private const double KYaw = 1.0;

    private const int Components = 20;
    // 工作空间反解时的峰值估计系数：峰值 ≈ 3.2 ·（幅值上限 / 2）· 缩放。
    private const double PeakFactor = 3.2;
    // 峰值预扫描只按典型时长进行，另设硬帧数上限。
    private const double PrescanCapSeconds = 300.0;
    private const double PrescanCyclesOfDominantPeriod = 50.0;
    private const int PrescanMaxFrames = 60000;

    /// <summary>
    /// Set only for a still sea; the spectrum arrays are then never built, and NextFrame returns
    /// zeros without reading them.
    /// </summary>
    private readonly bool _isStill;
    private readonly double[] _w;                 // ω_i（rad/s）
    private readonly double[][] _compAmp;         // [6][20] 各位姿分量在原单位下的幅度 = ampCap_d·p_i/(2σ)
    private readonly double[][] _compPhase;       // [6][20] 相位 φ_id，独立均匀 [0,2π)
    private readonly double _dtSec;
    private readonly double[] _lo;                // 运动学包络下限，按 [surge,sway,heave,roll,pitch,yaw]，null=不夹紧
    private readonly double[] _hi;
    /// <summary>
    /// The sole time source: frame n is sampled at n·dt, so there is no accumulated drift.
    /// </summary>
    private int _frameIndex;
    /// <summary>
    /// Largest |output| per axis since construction or the last Reset, in
    /// [surge,sway,heave,roll,pitch,yaw] order, unlike the frame output.
    /// </summary>
    private readonly double[] _peakOut;
    /// <summary>
    /// Sticky: once any frame is clamped it stays true until Reset.
    /// </summary>
    private bool _clamped;

    public WaveScale AppliedScales { get; }
    public double Hs { get; }
    public double Tp { get; }
    public int FrameIndex => _frameIndex;
    public bool Clamped => _clamped;
    /// <summary>
    /// Builds a new snapshot on each read, so callers can keep it while the stream advances.
    /// </summary>
    public WavePeaks Peaks => new(_peakOut[0], _peakOut[1], _peakOut[2], _peakOut[3], _peakOut[4], _peakOut[5]);
    /// <summary>
    /// Fixed at construction from the prescan; Peaks reflects what NextFrame has actually produced.
    /// </summary>
    public WavePeaks EstimatedPeaks { get; }

    public WaveStream(SeaState sea, int seed, double headingDeg, double dtSec, double amplitudeScale, bool fitToWorkspace, DofLimits? limits)
    {
        _dtSec = dtSec;
        Hs = sea.Hs;
        Tp = sea.Tp;
        _peakOut = new double[6];

        // 静止海况：Hs<=0 或 Tp<=0 时为全零流，缩放系数取 1，不参与归一化。
        if (sea.Hs <= 0 || sea.Tp <= 0)
        {
            _isStill = true;
            AppliedScales = new WaveScale(1.0, 1.0);
            EstimatedPeaks = new WavePeaks(0, 0, 0, 0, 0, 0);
            return;
        }

        var thetaRad = headingDeg * Math.PI / 180.0;
        // Absolute values make headings 0 and 180 equivalent. At 0, the sway, roll and yaw caps
        // are zero; at 90, the surge and pitch caps are zero. Heave ignores heading.
        var cosT = Math.Abs(Math.Cos(thetaRad));
        var sinT = Math.Abs(Math.Sin(thetaRad));

        // 位姿幅度上限 ampCap_d（原单位）：displacement∈{surge,sway,heave}，angle∈{roll,pitch,yaw}。
        var ampCap = new[]
        {
            KSurge * sea.Hs * cosT,
            KSway * sea.Hs * sinT,
            KHeave * sea.Hs,
            KRoll * sea.Hs * sinT,
            KPitch * sea.Hs * cosT,
            KYaw * sea.Hs * sinT,
        };

        // 频谱离散：0.4ω_p ~ 2.5ω_p 频段 20 个等宽区间中点；各区间按谱密度取分量幅值，σ 为合成标准差。
        var wp = 2 * Math.PI / sea.Tp;
        var wLow = 0.4 * wp;
        var wDelta = (KPitch * wp - wLow) / Components;
        var w = new double[Components];
        var pown = new double[Components];
        var sumSq = 0.0;
        for (var i = 0; i < Components; i++)
        {
            var wi = wLow + (i + 0.5) * wDelta;
            // Spectral density at wi: it scales with Hs², falls as wi⁻⁵ above ωp, and is cut off
            // by the exponential below ωp.
            var e = 0.3125 * sea.Hs * sea.Hs * Math.Pow(wp, 4) / Math.Pow(wi, 5) * Math.Exp(-1.25 * Math.Pow(wp / wi, 4));
            // A sine of amplitude p has variance p²/2 = e·Δω, the energy of its bin. So sumSq is
            // the total variance, and sigma is the standard deviation of the unscaled sum.
            var p = Math.Sqrt(2 * e * wDelta);
            w[i] = wi;
            pown[i] = p;
            sumSq += p * p / 2;
        }
        // The floor keeps the division at ampCap/(2σ) finite even if the spectrum sums to zero.
        var sigma = Math.Sqrt(Math.Max(sumSq, 1e-12));

        // Phases are drawn with the axis loop outside and the component loop inside. The same seed
        // therefore reproduces the same waveform, but reordering these loops changes it.
        var rng = new Random(seed);
        var compAmp = new double[6][];
        var compPhase = new double[6][];
        for (var d = 0; d < 6; d++)
        {
            // Dividing by 2σ makes each axis' standard deviation exactly ampCap/2, because
            // variance = a²·Σp²/2 = a²σ². For example, Hs=2 gives a heave cap of 140 and a
            // standard deviation of 70.
            var a = ampCap[d] / (2 * sigma);
            var amp = new double[Components];
            var phase = new double[Components];
            for (var i = 0; i < Components; i++)
            {
                amp[i] = a * pown[i];
                phase[i] = rng.NextDouble() * 2 * Math.PI;
            }
            compAmp[d] = amp;
            compPhase[d] = phase;
        }
        _w = w;
        _compAmp = compAmp;
        _compPhase = compPhase;

        // 依赖工作空间的反解由调用方显式要求；未请求时保持 amplitudeScale。
        var displacementScale = amplitudeScale;
        var angleScale = amplitudeScale;
        if (fitToWorkspace && limits is not null)
        {
            // Uses the smaller magnitude of each axis' two limits, so a symmetric oscillation fits
            // the tighter side.
            var reach = new[]
            {
                Math.Min(Math.Abs(limits.SurgeNeg), Math.Abs(limits.SurgePos)),
                Math.Min(Math.Abs(limits.SwayNeg), Math.Abs(limits.SwayPos)),
                Math.Min(Math.Abs(limits.HeaveNeg), Math.Abs(limits.HeavePos)),
                Math.Min(Math.Abs(limits.RollNeg), Math.Abs(limits.RollPos)),
                Math.Min(Math.Abs(limits.PitchNeg), Math.Abs(limits.PitchPos)),
                Math.Min(Math.Abs(limits.YawNeg), Math.Abs(limits.YawPos)),
            };

            double Anchor(int[] idx)
            {
                var best = double.PositiveInfinity;
                foreach (var i in idx)
                {
                    var ampRaw = ampCap[i] / 2.0;
                    // Peak estimate = 3.2 × standard deviation × scale. For example, a surge cap
                    // of 50 gives a deviation of 25 and a peak of 80 at scale 1. A reach of 40
                    // then gives a ratio of 0.5. Axes with a zero cap are skipped, so a group with
                    // no motion returns infinity.
                    var peak = PeakFactor * ampRaw * amplitudeScale;
                    if (peak > 1e-9) best = Math.Min(best, reach[i] / peak);
                }
                return best;
            }

            // 位移组与角度组各自取组内 reach/peak 的最小比例，仅在小于 1 时压缩。
            var d1 = Anchor(new[] { 0, 1, 2 });
            var d2 = Anchor(new[] { 3, 4, 5 });
            // One factor per group keeps the proportions between axes within the group. A ratio of
            // at least 1, or infinity, leaves the scale unchanged.
            if (!double.IsInfinity(d1) && d1 < 1.0) displacementScale = amplitudeScale * d1;
            if (!double.IsInfinity(d2) && d2 < 1.0) angleScale = amplitudeScale * d2;
        }
        AppliedScales = new WaveScale(displacementScale, angleScale);

        // 运动学包络上下限（与原始值同单位，limits 直接使用）。
        if (limits is not null)
        {
            _lo = new double[6];
            _hi = new double[6];
            _lo[0] = limits.SurgeNeg; _hi[0] = limits.SurgePos;
            _lo[1] = limits.SwayNeg; _hi[1] = limits.SwayPos;
            _lo[2] = limits.HeaveNeg; _hi[2] = limits.HeavePos;
            _lo[3] = limits.RollNeg; _hi[3] = limits.RollPos;
            _lo[4] = limits.PitchNeg; _hi[4] = limits.PitchPos;
            _lo[5] = limits.YawNeg; _hi[5] = limits.YawPos;
        }

        // 按典型时长预扫描一次，得到缩放与夹紧后的峰值估计写入 EstimatedPeaks；帧数有硬上限。
        var prescanFrames = Math.Min((int)(Math.Min(PrescanCapSeconds, PrescanCyclesOfDominantPeriod * sea.Tp) / dtSec), PrescanMaxFrames);
        var est = new double[6];
        for (var frame = 0; frame < prescanFrames; frame++)
        {
            var t = frame * dtSec;
            for (var d = 0; d < 6; d++)
            {
                // Applies the same scaling and clamping as NextFrame, but touches neither _clamped
                // nor _peakOut.
                var raw = ComputeRawSample(d, t) * (d < 3 ? AppliedScales.Displacement : AppliedScales.Angle);
                if (_lo is not null && _hi is not null)
                {
                    if (raw < _lo[d]) raw = _lo[d];
                    else if (raw > _hi[d]) raw = _hi[d];
                }
                var av = Math.Abs(raw);
                if (av > est[d]) est[d] = av;
            }
        }
        EstimatedPeaks = new WavePeaks(est[0], est[1], est[2], est[3], est[4], est[5]);
    }

    /// <summary>
    /// Unscaled sum for axis d in original units; indices 0–2 are displacements and 3–5 are angles.
    /// </summary>
    private double ComputeRawSample(int d, double t)
    {
        var v = 0.0;
        var amps = _compAmp[d];
        var phases = _compPhase[d];
        for (var i = 0; i < Components; i++) v += amps[i] * Math.Sin(_w[i] * t + phases[i]);
        return v;
    }

    /// <summary>逐帧生成：6 路先算无限制真实幅值（保留频谱特征），按缩放与反解后的比例系数统一压缩后再夹紧。</summary>
    public double[] NextFrame()
    {
        // A still stream still advances the index, so FrameIndex counts frames in both modes.
        if (_isStill)
        {
            _frameIndex++;
            return new double[6];
        }

        var t = _frameIndex * _dtSec;
        var displacements = new double[6];
        for (var d = 0; d < 6; d++)
        {
            var raw = ComputeRawSample(d, t);
            // Scaling happens before clamping, so the limits bound the final output values.
            raw *= d < 3 ? AppliedScales.Displacement : AppliedScales.Angle;
            if (_lo is not null && _hi is not null)
            {
                if (raw < _lo[d]) { raw = _lo[d]; _clamped = true; }
                else if (raw > _hi[d]) { raw = _hi[d]; _clamped = true; }
            }
            displacements[d] = raw;
            var av = Math.Abs(raw);
            if (av > _peakOut[d]) _peakOut[d] = av;
        }
        _frameIndex++;
        // osc = [Roll, Pitch, Yaw, X, Y, Z]
        return new[] { displacements[3], displacements[4], displacements[5], displacements[0], displacements[1], displacements[2] };
    }

    /// <summary>
    /// Only playback state is cleared. Frequencies, amplitudes, phases, scales and EstimatedPeaks
    /// are kept, so the stream replays from t=0 identically.
    /// </summary>
    public void Reset()
    {
        _frameIndex = 0;
        _clamped = false;
        Array.Clear(_peakOut, 0, _peakOut.Length);
    }
}
