/*
 * Turns a stream of angle and time samples into an angular rate, in degrees per time unit. Each
 * CalculateAngularRate call adds the sample to a bounded queue. CalculateSmoothedRate then uses
 * either the newest pair or the whole queue. CalculateAngleDifference unwraps every step according
 * to the chosen AngleRange, so a jump across the range boundary counts as a short move. _lastRate
 * keeps the previous result for windows with no usable time span, and Reset clears both the queue
 * and that rate.
 */
namespace ValteNo.CommonModule;

/// <summary>
/// 角速度计算器
/// 1. 窗口大小小于2时使用最近的2个点计算（瞬时速度），实现最低延迟
/// 2. 窗口大小>=2时使用窗口内所有点进行平滑
/// 3. 支持多种角度范围模式
/// </summary>
public class AngularRateCalculator
{
    public enum AngleRange
    {
        /// <summary>
        /// 标准角度范围：[0, 360] 度
        /// </summary>
        ZeroTo360,

        /// <summary>
        /// 全量程角度范围：[-180, 180] 度
        /// </summary>
        Negative180To180,

        /// <summary>
        /// 限制角度范围：[-90, 90] 度
        /// </summary>
        Negative90To90
    }

    /// <summary>
    /// Set once in the constructor; it decides how CalculateAngleDifference wraps each step.
    /// </summary>
    private readonly AngleRange _angleRange;
    /// <summary>
    /// Any value below 2, including 0, 1 or a negative number, selects two-point mode; 2 or more
    /// sets the queue length.
    /// </summary>
    private readonly int _windowSize;
    private readonly Queue<(double Time, double Angle)> _dataPoints;
    /// <summary>
    /// Result of the last call that had at least two samples; a smoothed window with no positive
    /// time span returns it again.
    /// </summary>
    private double _lastRate;

    /// <summary>
    /// 初始化角速度计算器
    /// </summary>
    /// <param name="range">角度范围模式，默认为标准角度范围(0~360度)</param>
    /// <param name="windowSize">数据点数量，0或1表示使用最近2个点（最低延迟），>=2时进行平滑</param>
    public AngularRateCalculator(
        AngleRange range = AngleRange.ZeroTo360,
        int windowSize = 0)
    {
        _angleRange = range;
        _windowSize = windowSize;
        _dataPoints = new Queue<(double Time, double Angle)>();
    }

    /// <summary>
    /// 计算当前角速度
    /// </summary>
    /// <param name="currentAngle">当前角度值</param>
    /// <param name="currentTime">当前时间戳</param>
    /// <returns>当前角速度 (度/时间单位)</returns>
    public double CalculateAngularRate(double currentAngle, double currentTime)
    {
        // With a window below 2 the queue keeps only the newest two samples.
        _dataPoints.Enqueue((currentTime, currentAngle));

        // 维护数据点数量
        int limit = _windowSize >= 2 ? _windowSize : 2;
        // Each call adds exactly one sample, so one dequeue is enough to hold the queue at limit;
        // for example windowSize 5 keeps the newest 5 samples.
        if (_dataPoints.Count > limit)
        {
            _dataPoints.Dequeue();
        }

        // The first call after construction or Reset has a single sample and returns 0 without
        // changing _lastRate.
        if (_dataPoints.Count < 2)
        {
            return 0;
        }

        var rate = CalculateSmoothedRate();
        _lastRate = rate;
        return rate;
    }

    /// <summary>
    /// 根据窗口大小计算角速度
    /// </summary>
    /// <returns>计算出的角速度</returns>
    private double CalculateSmoothedRate()
    {
        // Only the newest two samples are read here; the queue holds no older entries.
        if (_windowSize < 2)
        {
            // 使用最新的2个点
            var points = _dataPoints.ToArray();
            int count = points.Length;
            double currentAngle = points[count - 1].Angle;
            double currentTime = points[count - 1].Time;
            double previousAngle = points[count - 2].Angle;
            double previousTime = points[count - 2].Time;

            // In two-point mode, equal timestamps give 0 rather than the previous rate.
            return CalculateRateBetweenPoints(currentAngle, currentTime, previousAngle, previousTime);
        }
        else
        {

            // 使用所有点进行平滑计算
            var points = _dataPoints.ToArray();
            // Angle steps and time steps are summed separately, so the result is net angle over
            // elapsed time, not a mean of per-step rates: steps of 10° in 1 s and 10° in 3 s give
            // 20 / 4 = 5, not 6.67.
            double totalAngleDelta = 0;
            double totalTimeDelta = 0;

            for (int i = 1; i < points.Length; i++)
            {
                double angleDiff = CalculateAngleDifference(points[i].Angle, points[i - 1].Angle, _angleRange);
                double timeDiff = points[i].Time - points[i - 1].Time;

                // A step whose time does not move forward is dropped together with its angle
                // change.
                if (timeDiff > double.Epsilon)
                {
                    totalAngleDelta += angleDiff;
                    totalTimeDelta += timeDiff;
                }
            }

            // If every step was dropped, the previous rate is repeated instead of dividing by
            // zero.
            if (totalTimeDelta < double.Epsilon)
            {
                return _lastRate;
            }

            // 计算加权平均角速度
            return totalAngleDelta / totalTimeDelta;
        }
    }

    private double CalculateRateBetweenPoints(
        double currentAngle,
        double currentTime,
        double previousAngle,
        double previousTime)
    {
        double timeDelta = currentTime - previousTime;
        if (Math.Abs(timeDelta) < double.Epsilon)
        {
            return 0;
        }

        double angleDelta = CalculateAngleDifference(currentAngle, previousAngle, _angleRange);
        return angleDelta / timeDelta;
    }

    public static double CalculateAngleDifference(double current, double previous, AngleRange range)
    {
        double diff = current - previous;

        switch (range)
        {
            // Example: previous 350 and current 10 give -340, which is below -180, so 20 is
            // returned.
            case AngleRange.ZeroTo360:
                // 处理从360跳到0或从0跳到360的情况
                if (diff > 180)
                {
                    return diff - 360;
                }
                else if (diff < -180)
                {
                    return diff + 360;
                }
                break;

            case AngleRange.Negative180To180:
                // 处理从180跳到-180或从-180跳到180的情况，以及更大的周期范围
                if (diff > 180)
                {
                    return diff - 360;
                }
                else if (diff < -180)
                {
                    return diff + 360;
                }

                // 检查跨越周期的情况
                if (Math.Abs(current - previous) > 180)
                {
                    double crossDiff;
                    if (current > previous)
                    {
                        crossDiff = (current - (previous + 360));
                    }
                    else
                    {
                        crossDiff = (current + 360 - previous);
                    }

                    // 选择较小的角度差来避免大的跳跃
                    if (Math.Abs(crossDiff) < Math.Abs(diff))
                    {
                        return crossDiff;
                    }
                }
                break;

            // This range wraps by 180, not 360: previous 80 and current -85 give -165, which is
            // returned as 15.
            case AngleRange.Negative90To90:
                // 处理从90跳到-90或从-90跳到90的情况
                if (diff > 90)
                {
                    return diff - 180;
                }
                else if (diff < -90)
                {
                    return diff + 180;
                }
                break;
        }

        // A difference already within the half period is returned unchanged.
        return diff;
    }

    /// <summary>
    /// 重置计算器状态
    /// </summary>
    public void Reset()
    {
        _dataPoints.Clear();
        _lastRate = 0;
    }
}
