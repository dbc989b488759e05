/*
 * Float helpers over System.Numerics.Vector3 that guard against near-zero lengths: normalization
 * yields the zero vector below 1e-8, the angle helper returns 0 for such inputs, and the
 * hinge-axis helper reuses the same normalization.
 */
using System.Numerics;

namespace MotionHost.Core.kinematic;

public static class Numerics3D
{
    private const float Eps = 1e-8f;

    /// <summary>
    /// 方向步长规范化：长度过小则返回零向量，避免除以 0。
    /// </summary>
    public static Vector3 SafeNormalize(Vector3 v)
    {
        float len = v.Length();
        return len < Eps ? Vector3.Zero : v / len;
    }

    /// <summary>
    /// a 到 b 的无符号夹角（度）。用点积夹角 + 钳制避免 NaN。
    /// </summary>
    public static double AngleBetweenDegrees(Vector3 a, Vector3 b)
    {
        float la = a.Length();
        float lb = b.Length();
        if (la < Eps || lb < Eps) return 0.0;

        float cos = Vector3.Dot(a, b) / (la * lb);
        // Rounding can push the ratio slightly past ±1, where Math.Acos returns NaN.
        cos = cos < -1f ? -1f : (cos > 1f ? 1f : cos);

        return Math.Acos(cos) * (180.0 / Math.PI);
    }

    /// <summary>
    /// 叉乘后规范化：用于生成铰链轴方向 axis = normalize(a×b)。
    /// </summary>
    public static Vector3 CrossNormalized(Vector3 a, Vector3 b)
        => SafeNormalize(Vector3.Cross(a, b));
}
