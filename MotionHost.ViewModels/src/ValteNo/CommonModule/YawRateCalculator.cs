/*
 * Computes yaw rate from successive yaw and time samples and keeps only the previous pair, in two
 * fields that start as NaN. The first call after construction or Reset only stores its sample.
 * Later calls wrap yaw changes beyond ±180 degrees, divide by elapsed time, log the values through
 * Serilog and then store the new sample.
 */
using Serilog;

namespace ValteNo.CommonModule;

public class YawRateCalculator
{
    private float _previousYaw = float.NaN;
    private float _previousTime = float.NaN;

    public float CalculateYawRate(float currentYaw, float currentTime)
    {
        // 初始化第一个数据点
        if (float.IsNaN(_previousYaw) || float.IsNaN(_previousTime))
        {
            _previousYaw = currentYaw;
            _previousTime = currentTime;
            return 0.0f;
        }

        // 计算时间差
        float timeDelta = currentTime - _previousTime;
        // When the times match, 0 is returned and the stored sample stays, so the next call
        // measures from the older sample.
        if (Math.Abs(timeDelta) < float.Epsilon)
        {
            return 0.0f;
        }

        // 计算角度差（考虑角度环绕）
        float yawDelta = CalculateAngleDifference(currentYaw, _previousYaw);

        // 计算角速度
        float yawRate = yawDelta / timeDelta;
        Log.Information("新 yaw{0:F4} 新时间{1:F4} deltaYaw:{2:F4} 时间间隔:{3:F4} yawRate:{4:F4}",
            currentYaw, currentTime, yawDelta, timeDelta, yawRate);


        // 更新前一个数据点
        _previousYaw = currentYaw;
        _previousTime = currentTime;

        return yawRate;
    }

    /// <summary>
    /// Example: previous 170 and current -170 give -340, which is returned as 20.
    /// </summary>
    private float CalculateAngleDifference(float current, float previous)
    {
        float diff = current - previous;

        // 处理角度环绕情况 (-180, 180]
        if (diff > 180.0f)
        {
            return diff - 360.0f;
        }
        if (diff < -180.0f)
        {
            return diff + 360.0f;
        }

        return diff;
    }

    /// <summary>
    /// 重置计算器状态
    /// </summary>
    public void Reset()
    {
        _previousYaw = float.NaN;
        _previousTime = float.NaN;
    }
}
