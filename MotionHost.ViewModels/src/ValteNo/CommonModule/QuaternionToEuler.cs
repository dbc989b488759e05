namespace ValteNo.CommonModule;

/// <summary>
/// 四元数角度转欧拉角
/// </summary>
public static class QuaternionToEuler
{
    /// <summary>
    /// 将四元数转换为欧拉角 (Yaw-Pitch-Roll顺序)和浮点数据类型
    /// </summary>
    /// <param name="x">四元数X分量</param>
    /// <param name="y">四元数Y分量</param>
    /// <param name="z">四元数Z分量</param>
    /// <param name="w">四元数W分量</param>
    /// <returns>包含俯仰角、滚转角和偏航角的元组，单位为弧度</returns>
    public static (float Pitch, float Roll, float Yaw) ToEulerAngles(float x, float y, float z, float w)
    {
        // 归一化四元数以确保精度
        float norm = MathF.Sqrt(x * x + y * y + z * z + w * w);
        // Normalizing lets a slightly non-unit quaternion still give valid sine terms.
        x /= norm;
        y /= norm;
        z /= norm;
        w /= norm;

        // Yaw (围绕Y轴旋转)
        float sinYaw = 2.0f * (w * y + z * x);
        float cosYaw = 1.0f - 2.0f * (x * x + y * y);
        float yaw = MathF.Atan2(sinYaw, cosYaw);

        // Pitch (围绕X轴旋转)
        float sinPitch = 2.0f * (w * x - y * z);
        float pitch;
        // Rounding can push |sinPitch| past 1. Clamping to ±90 degrees avoids the NaN that Asin
        // would return.
        if (Math.Abs(sinPitch) >= 1.0f) {
            // 使用90度限制处理万向节锁问题
            pitch = MathF.CopySign(MathF.PI / 2.0f, sinPitch);
        }
        else {
            pitch = MathF.Asin(sinPitch);
        }

        // Roll (围绕Z轴旋转)
        float sinRoll = 2.0f * (w * z + x * y);
        float cosRoll = 1.0f - 2.0f * (x * x + z * z);
        float roll = MathF.Atan2(sinRoll, cosRoll);

        return (pitch, roll, yaw);
    }

    /// <summary>
    /// 将弧度转换为角度
    /// </summary>
    /// <param name="radians">弧度值</param>
    /// <returns>角度值，值为float类型，保持与输入的精度</returns>
    public static float RadiansToDegrees(float radians) {
        // For example, PI/2 gives 90.
        return radians * (180.0f / MathF.PI);
    }
}
