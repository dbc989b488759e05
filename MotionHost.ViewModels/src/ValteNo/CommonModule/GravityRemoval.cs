/*
 * Removes gravity from accelerometer readings. Pitch and roll give the gravity direction in the
 * sensor's axes, and that vector is subtracted from the readings. Gravity is modelled with
 * magnitude 1, so readings are expected in units of g.
 */
namespace ValteNo.CommonModule;

/// <summary>
/// 重力分离器 - 从线性加速度中移除重力影响
/// </summary>
public class GravityRemoval 
{
        
    /// <summary>
    /// 分离重力加速度 (已修正坐标系统和旋转方向)
    /// </summary>
    public static (float ax, float ay, float az) RemoveGravity(
        float ax, float ay, float az,   // 加速度计读数
        float pitch, float roll, float yaw) // 设备姿态角(度制)
    {
        // 角度转弧度
        float pitchRad = pitch * MathF.PI / 180f;  // 前后倾角
        float rollRad = roll * MathF.PI / 180f;    // 左右倾角
            
        // 计算旋转矩阵的分量 (标准航空学定义)
        // 重力在机体坐标系中的分量（静止时）
        var gravitySensorX = -MathF.Sin(rollRad) * MathF.Cos(pitchRad);   // 左倾增加X轴减速度计读数
        // At pitch 0 and roll 0 the gravity vector is (0, 1, 0), so a level device reading 1 g on
        // Y gives zero linear acceleration.
        var gravitySensorY = MathF.Cos(rollRad) * MathF.Cos(pitchRad);    // 水平时Y轴减速度计读数接近1g
        // Pitch alone moves gravity from Y to Z: at 90° the whole 1 g is taken from the Z reading.
        var gravitySensorZ = MathF.Sin(pitchRad);                         // 前倾增加Z轴减速度计读数
            
        // 从传感器读数中减去重力分量
        var linearAccX = ax - gravitySensorX;
        var linearAccY = ay - gravitySensorY;
        var linearAccZ = az - gravitySensorZ;
            
        return (linearAccX, linearAccY, linearAccZ);
    }
    
    public static void Test()
    {
        float accX = 0;
        float accY = 0.8765f;
        float accZ = 0.4808f;

        float pitch     = 28.7434f,     roll    = 0f,       yaw     = -90f;
        RemoveGravity(accX, accY, accZ, pitch, roll, yaw);
    }
}
