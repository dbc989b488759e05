/*
 * Moves six values toward the input by at most 74 × percent / 30 per call, carrying each output
 * forward as the next starting point, e.g. percent 1 gives about 2.47.
 */
namespace MotionHost.Core;

class SpeedLimit
{
    private const int SamplingRateHz = 30; // 采样频率
    private readonly float[] _dataLimited = new float[6]; // 限制后的速度
    private readonly float[] _previousData = new float[6]; // 上一次数据 初始化为 0

    public SpeedLimit()
    {
    }

    public float[] Limit(float[] input, float percent)
    {
        // 步长：每个采样周期允许的最大变化量
        float stepSize = 74 * percent / SamplingRateHz;

        for (var i = 0; i < 6; i++)
        {
            float delta = input[i] - _previousData[i];
            if (Math.Abs(delta) > stepSize)
            {
                delta = Math.Sign(delta) * stepSize;
            }

            _dataLimited[i] = _previousData[i] + delta;

            _previousData[i] = _dataLimited[i];
        }

        // The same internal array is returned on every call, so the next call overwrites it.
        return _dataLimited;
    }
}
