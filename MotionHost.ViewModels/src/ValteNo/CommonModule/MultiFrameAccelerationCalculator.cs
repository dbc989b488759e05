/*
 * Estimates acceleration from time and velocity samples over a sliding window of windowSize
 * samples. Each CalculateAcceleration call enqueues one sample and drops the oldest past the
 * window. It then divides the summed velocity change by the summed time change over the steps
 * whose time advances. _lastAcceleration keeps the previous result for windows with no usable time
 * span, and Reset clears both.
 */
namespace ValteNo.CommonModule;
/// <summary>
/// 基于数据窗口的加速度计算器
/// 支持灵活调整数据点数量以平衡延迟和稳定性
/// </summary>
public class MultiFrameAccelerationCalculator {
    private readonly int _windowSize;
    private readonly Queue<(double Time, double Velocity)> _dataPoints;
    private double _lastAcceleration;

    /// <summary>
    /// 初始化加速度计算器
    /// </summary>
    /// <param name="windowSize">数据点数量，至少为2</param>
    public MultiFrameAccelerationCalculator(int windowSize = 5) {
        // A window below 2 could never hold a pair of samples, so it is rejected at construction.
        if (windowSize < 2) {
            throw new ArgumentException("窗口大小至少为2", nameof(windowSize));
        }
        _windowSize = windowSize;
        _dataPoints = new Queue<(double Time, double Velocity)>();
    }

    /// <summary>
    /// 计算当前加速度
    /// </summary>
    /// <param name="currentTime">当前时间戳</param>
    /// <param name="currentVelocity">当前速度值</param>
    /// <returns>当前加速度</returns>
    public double CalculateAcceleration(double currentTime, double currentVelocity) {
        _dataPoints.Enqueue((currentTime, currentVelocity));

        // 维护数据点数量
        if (_dataPoints.Count > _windowSize) {
            _dataPoints.Dequeue();
        }

        // The first sample after construction or Reset returns 0.
        if (_dataPoints.Count < 2) {
            return 0;
        }

        var acceleration = CalculateSmoothedAcceleration();
        _lastAcceleration = acceleration;
        return acceleration;
    }

    /// <summary>
    /// 根据数据点计算加速度
    /// </summary>
    private double CalculateSmoothedAcceleration() {
        var points = _dataPoints.ToArray();
        // When every step moves forward in time, the sums reduce to (newest minus oldest velocity)
        // / (newest minus oldest time); velocities 0, 2, 6 at times 0, 1, 2 give 6 / 2 = 3.
        double totalVelocityDelta = 0;
        double totalTimeDelta = 0;

        for (var i = 1; i < points.Length; i++) {
            var velocityDiff = points[i].Velocity - points[i - 1].Velocity;
            var timeDiff = points[i].Time - points[i - 1].Time;

            // A step with equal or decreasing time is skipped along with its velocity change, so a
            // repeated timestamp neither divides by zero nor adds a jump.
            if (timeDiff > double.Epsilon) {
                totalVelocityDelta += velocityDiff;
                totalTimeDelta += timeDiff;
            }
        }

        // With no usable step in the window, the previous result is repeated.
        if (totalTimeDelta < double.Epsilon) {
            return _lastAcceleration;
        }

        // 计算加权平均加速度
        return totalVelocityDelta / totalTimeDelta;
    }

    /// <summary>
    /// 重置计算器状态
    /// </summary>
    public void Reset() {
        _dataPoints.Clear();
        _lastAcceleration = 0;
    }
}
