/*
 * Estimates acceleration as the difference between consecutive speed samples divided by the time
 * between them. Only the previous sample is kept, so each call depends on the one before. Time
 * comes from the caller or from a stopwatch started in the constructor, and the two should not be
 * mixed.
 */
using System.Diagnostics;

namespace MotionHost.ValteNo.CommonModule;

public class AccelerationCalculator
{
    private readonly Stopwatch _stopwatch = new();
    private float? _lastSpeed;
    private float? _lastTime;

    public AccelerationCalculator()
    {
        _stopwatch.Start();
    }

    /// <summary>
    /// 计算加速度
    /// </summary>
    /// <param name="currentSpeed">当前速度 (m/s)</param>
    /// <param name="currentTime">当前时间 (秒), 不传则使用系统计时器</param>
    /// <returns>加速度 (m/s²)</returns>
    public float CalculateAcceleration(float currentSpeed, float? currentTime = null)
    {
        float time;
        if (currentTime is null)
        {
            // Millisecond resolution: two calls within the same millisecond give a zero delta.
            time = _stopwatch.ElapsedMilliseconds / 1000.0f;
            currentTime = time;
        }

        // The first sample, or the first after Reset, has no baseline, so it returns 0.
        if (_lastSpeed == null || _lastTime == null)
        {
            _lastSpeed = currentSpeed;
            _lastTime = currentTime;
            return 0.0f;
        }

        var deltaTime = currentTime.Value - _lastTime.Value;
        // A zero or backward time step avoids a division by zero and simply rebases. Otherwise,
        // for example, speed 2 at 1.0 s followed by speed 3 at 1.5 s gives (3-2)/0.5 = 2.
        if (deltaTime <= 0)
        {
            _lastSpeed = currentSpeed;
            _lastTime = currentTime;
            return 0.0f;
        }

        var acceleration = (currentSpeed - _lastSpeed.Value) / deltaTime;
        _lastSpeed = currentSpeed;
        _lastTime = currentTime;

        return acceleration;
    }

    /// <summary>
    /// 重置状态
    /// </summary>
    public void Reset()
    {
        // The stopwatch keeps running, and the next call returns 0.
        _lastSpeed = null;
        _lastTime = null;
    }
}
