namespace MotionHost.LoadStatistics;

/// <summary>
/// 缸速度区间: 速度由相邻两帧的行程差得出, 按缸最大速度的 % 切.
/// </summary>
public sealed partial class ActuatorLoadRecorder
{
    private readonly int[] _speedBins = new int[ActuatorCount];
    /// <summary><see cref="_speedBins"/> 所属的会话帧号; 同一帧里各口径共用一次计算.</summary>
    private long _speedBinsFrame = -1;
    private bool _hasPrevStroke;
    /// <summary><see cref="_prevStroke"/> 所属帧的序号.</summary>
    private uint _prevStrokeSequence;

    /// <summary>
    /// 本帧各缸的速度区间, 宽 <see cref="SpeedBinWidth"/>, 最后一格含 110% 及以上. 速度 = 行程差 / (序号差 × 帧时长).
    /// 首帧、讯息间断 (序号差不在 1~5) 或最大缸速未知 (≤ 0) 时为 -1: 这一帧不进速度直方图.
    /// </summary>
    private ReadOnlySpan<int> SpeedBins(ReadOnlySpan<float> strokeMm, float maxStrokeVel)
    {
        if (_speedBinsFrame == _sessionFrame) return _speedBins;
        _speedBinsFrame = _sessionFrame;

        // OnFrame has already moved _prevSequence to this frame's sequence.
        var gap = _prevSequence - _prevStrokeSequence;
        var known = _hasPrevStroke && gap is >= 1 and <= MaxContinuousSequenceGap && maxStrokeVel > 0;
        for (var a = 0; a < ActuatorCount; a++)
        {
            if (known)
            {
                var percent = Math.Abs(strokeMm[a] - _prevStroke[a]) / (gap * FrameSeconds) / maxStrokeVel * 100;
                _speedBins[a] = Math.Min((int)(percent / SpeedBinWidth), SpeedBinCount - 1);
            }
            else _speedBins[a] = -1;
            _prevStroke[a] = strokeMm[a];
        }
        _hasPrevStroke = true;
        _prevStrokeSequence = _prevSequence;
        return _speedBins;
    }
}
