using System.Numerics;
using System.Windows.Media.Media3D;
using Quaternion = System.Numerics.Quaternion;
using Vector1 = System.Numerics.Vector<double>;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using WpfVector3D= System.Windows.Media.Media3D.Vector3D;


namespace MotionHost.ThreeD;

/// <summary>
/// Static geometry helpers working in System.Numerics floats, except MakeQuaternion and Expand,
/// which use WPF doubles; angles are radians unless the name says Deg.
/// </summary>
static class ThreeDMath
{
    const float DegToRad = (float)(Math.PI / 180.0);
    const float RadToDeg = (float)(180.0 / Math.PI);

    /// <summary>
    /// The WPF Quaternion constructor takes the angle in degrees, so these three inputs are
    /// degrees, unlike the radian helpers below.
    /// </summary>
    internal static System.Windows.Media.Media3D.Quaternion MakeQuaternion(double rollX, double pitchY, double yawZ)
    {
        var qz = new System.Windows.Media.Media3D.Quaternion(new WpfVector3D(0, 0, 1), yawZ);
        var qy = new System.Windows.Media.Media3D.Quaternion(new WpfVector3D(0, 1, 0), pitchY);
        var qx = new System.Windows.Media.Media3D.Quaternion(new WpfVector3D(1, 0, 0), rollX);

        // WPF 左乘顺序：先 roll(x) 再 pitch(y) 再 yaw(z) => qx * qy * qz
        var q = qx * qy * qz;
        return q;
    }


    /// <summary>
    /// 使用 System.Numerics，顺序严格对齐 WPF quaternion 左乘链：
    /// q = Qx*Qy*Qz
    /// rollX: 绕 X，pitchY: 绕 Y，yawZ: 绕 Z
    /// </summary>
    internal static Quaternion MakeQuaternionLikeWpf(float rollXDeg, float pitchYDeg, float yawZDeg)
    {
        // Converts degrees to radians because CreateFromAxisAngle expects radians; 90 degrees
        // becomes about 1.5708.
        float rollRad = rollXDeg * DegToRad;
        float pitchRad = pitchYDeg * DegToRad;
        float yawRad = yawZDeg * DegToRad;

        var qx = Quaternion.CreateFromAxisAngle(Vector3.UnitX, rollRad);
        var qy = Quaternion.CreateFromAxisAngle(Vector3.UnitY, pitchRad);
        var qz = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawRad);

        // WPF: q = rollQ * pitchQ * yawQ
        // System.Numerics 组合顺序与数学定义一致：applyFirst * applySecond
        var q = qx * qy * qz;
        return q;
    }
    /// <summary>
    /// Component-wise average; for example (0,0) and (4,2) give (2,1).
    /// </summary>
    internal static Vector2 MidPoint(Vector2 a, Vector2 b)
    {
        return new Vector2((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f);
    }

    /// <summary>
    /// Moves a and b apart along their line so the new gap equals l, splitting the change equally
    /// between both ends. If l is smaller than the current distance, halfDelta is negative and the
    /// points move toward each other.
    /// </summary>
    public static (Vector2 A1, Vector2 B1) Expand(Vector2 a, Vector2 b, double l, double eps = 1e-9)
    {
        // 方向向量
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);

        // Coincident points give no direction, so this throws rather than divide by a near-zero
        // dist.
        if (dist < eps)
            throw new ArgumentException("A 与 B 重合，无法定义直线方向。");

        // A–B 距离增加到 l，总增加量 = l - dist，
        // 两端各延长一半： (l - dist) / 2
        var halfDelta = (l - dist) * 0.5;

        // 单位方向向量
        var ux = dx / dist;
        var uy = dy / dist;

        var a1 = new Vector2(
            (float)(a.X - ux * halfDelta),
            (float)(a.Y - uy * halfDelta)
        );

        var b1 = new Vector2(
            (float)(b.X + ux * halfDelta),
            (float)(b.Y + uy * halfDelta)
        );

        return (a1, b1);
    }

    // a 旋转到 b
    /// <summary>
    /// 计算将向量 a 朝向转到向量 b 的朝向，返回取最短路径得到的四元数（角度范围 [0, π]）。
    /// 若 a 或 b 为零向量会抛出 <see cref="ArgumentException"/>。
    /// </summary>
    internal static Quaternion FromTo(Vector3 a, Vector3 b, float eps = 1e-6f)
    {
        // 0. 长度检查（长度平方避免开根）
        if (a.LengthSquared() < eps * eps)
            throw new ArgumentException("向量 a 长度为 0，无法定义朝向");
        // The threshold is eps squared because LengthSquared is being compared; eps=1e-6 rejects
        // lengths below 1e-6.
        if (b.LengthSquared() < eps * eps)
            throw new ArgumentException("向量 b 长度为 0，无法定义朝向");

        // 1. 归一化
        Vector3 A = Vector3.Normalize(a);
        Vector3 B = Vector3.Normalize(b);

        // 2. 夹角余弦
        float cos = Vector3.Dot(A, B);

        // 3. 已经对齐 → 单位四元数
        if (cos > 1f - eps)
            return Quaternion.Identity;

        // 4. 反向平行 → 任取一条垂线，转 π
        if (cos < -1f + eps)
        {
            // The cross product is zero for opposite vectors, so any perpendicular axis serves for
            // a half turn.
            Vector3 axis = PickPerpendicular(A);
            return Quaternion.CreateFromAxisAngle(axis, MathF.PI);
        }

        // 5. 常规情况
        Vector3 cross = Vector3.Cross(A, B);
        // len is not zero here, because the near-parallel and near-opposite cases have already
        // returned.
        float len = cross.Length();
        Vector3 axisNorm = cross / len;

        // 角度
        float angle = MathF.Acos(Math.Clamp(cos, -1f, 1f));

        // 最终四元数
        return Quaternion.CreateFromAxisAngle(axisNorm, angle);
    }

    /// <summary>
    /// 给定单位向量 v，返回一条与之垂直的单位向量。
    /// </summary>
    internal static Vector3 PickPerpendicular(Vector3 v)
    {
        // 挑一个与 v 绝对值最小的坐标轴
        // ——数学上保证 cross(v, pivot) 不会退化成 0 向量
        var pivot = (MathF.Abs(v.X) < MathF.Abs(v.Y))
                    ? (MathF.Abs(v.X) < MathF.Abs(v.Z) ? Vector3.UnitX
                                                       : Vector3.UnitZ)
                    : (MathF.Abs(v.Y) < MathF.Abs(v.Z) ? Vector3.UnitY
                                                       : Vector3.UnitZ);

        // Crossing with the axis where v is smallest keeps the cross product well away from zero;
        // for v=(0,0,1) the pivot is UnitX and the result is (0,1,0).
        return Vector3.Normalize(Vector3.Cross(v, pivot));
    }


    /// <summary>
    /// Moves the pivot to the origin, rotates, then moves it back.
    /// </summary>
    internal static Vector3 RotatePointAroundCenter(Vector3 p, Vector3 center, Quaternion q)
    {
        return Vector3.Transform(p - center, q) + center;
    }


    /// <summary>
    /// 返回向量旋转90度逆时针得到的顶点
    /// </summary>
    internal static Vector3 RotateZ90(Vector3 point)
    {
        // Vector3.Transform with a System.Numerics matrix treats the point as a row vector, so
        // this is counter-clockwise when viewed down +Z; (1,0,0) maps to about (0,1,0).
        return RotatePoint(point, Vector3.Zero, new Vector3(0, 0, (float)(Math.PI / 2.0)));
    }

    /// <summary>
    /// 返回向量旋转 -90 度（顺时针 90 度）得到的顶点
    /// </summary>
    internal static Vector3 RotateZN90(Vector3 point)
    {
        return RotatePoint(point, Vector3.Zero, new Vector3(0, 0, (float)(-Math.PI / 2.0)));
    }

    //绕中心旋转点
    internal static Vector3 RotatePoint(Vector3 point, Vector3 center, Vector3 rotationRadians)
    {
        //需要以 center 为锚点进行旋转，所以先计算旋转前的坐标偏移量
        Vector3 prp = point - center;

        // Angles are in radians; RotateZ90 and RotateZN90 pass only a Z angle.
        Matrix4x4 rotationMatrixX = Matrix4x4.CreateRotationX(rotationRadians.X);
        Matrix4x4 rotationMatrixY = Matrix4x4.CreateRotationY(rotationRadians.Y);
        Matrix4x4 rotationMatrixZ = Matrix4x4.CreateRotationZ(rotationRadians.Z);

        // With row-vector transforms, X is applied first, then Y, then Z.
        Matrix4x4 transformMatrix = rotationMatrixX * rotationMatrixY * rotationMatrixZ;

        return Vector3.Transform(prp, transformMatrix) + center;
    }
    /// <summary>
    /// This is the standard counter-clockwise 2D rotation; (1,0) about the origin by π/2 gives
    /// about (0,1). The math is done in double and then truncated to float.
    /// </summary>
    internal static Vector2 RotatePoint(Vector2 point, Vector2 center, double angleRad)
    {
        double shiftedX = point.X - center.X;
        double shiftedY = point.Y - center.Y;
        double cosTheta = Math.Cos(angleRad);
        double sinTheta = Math.Sin(angleRad);

        double x1 = shiftedX * cosTheta - shiftedY * sinTheta;
        double y1 = shiftedX * sinTheta + shiftedY * cosTheta;

        return new Vector2((float)(x1 + center.X), (float)(y1 + center.Y));
    }

    // p 绕四元数 q 旋转，旋转中心是 center
    internal static Vector3 RotatePoint(Vector3 point, Vector3 center, Quaternion q)
    {
        return Vector3.Transform(point - center, q) + center;
    }

    /// <summary>
    /// 计算绕中心旋转后，使 p1 朝向与 p2 相同的四元数；
    /// 也就是说：q * (p1-center) 会与 (p2-center) 平行且同向。
    /// </summary>
    internal static Quaternion RotationFromP1ToLineOfP2(
        Vector3 center,
        Vector3 p1,
        Vector3 p2,
        float eps = 1e-6f)
    {
        // 1. 相对方向
        Vector3 v1 = p1 - center;
        // Only the directions matter, so the result ignores how far p1 and p2 are from center.
        Vector3 v2 = p2 - center;

        float l1 = v1.Length();
        float l2 = v2.Length();
        if (l1 < eps)
            throw new ArgumentException("p1 与 center 太近，无法定义旋转方向 (p1-center)。");
        if (l2 < eps)
            throw new ArgumentException("p2 与 center 太近，无法定义目标方向 (p2-center)。");

        // 2. 单位化
        Vector3 u1 = v1 / l1;
        Vector3 u2 = v2 / l2;

        // 3. cos θ
        float cos = Vector3.Dot(u1, u2);
        // 数值钳制
        cos = Math.Clamp(cos, -1f, 1f);

        // 4. 特殊情况：同向或反向
        if (cos > 0.999999f)
        {
            // 已经同向，无需旋转
            return Quaternion.Identity;
        }
        // 0.999999 is a fixed limit here and does not follow the eps parameter.
        if (cos < -0.999999f)
        {
            // 反向（180°），需要绕任意垂直轴旋转 π
            Vector3 axisPerp = PickPerpendicularUnit(u1, eps);
            return Quaternion.CreateFromAxisAngle(axisPerp, MathF.PI);
        }

        // 5. 常规情况：旋转轴 = u1 × u2
        Vector3 axis = Vector3.Cross(u1, u2);
        float axisLen = axis.Length();
        // This is reached only if cos lies within 0.999999 of ±1 and the cross product is still
        // shorter than eps.
        if (axisLen < eps)
        {
            // 如果 axis 退化，也就说明两向量几乎共线（除了上面正反），直接返回单位即可
            return Quaternion.Identity;
        }

        Vector3 axisN = axis / axisLen;
        float theta = MathF.Acos(cos);
        return Quaternion.CreateFromAxisAngle(axisN, theta);
    }

    // 内部工具：给定单位向量 u，返回与 u 垂直的任一单位向量
    internal static Vector3 PickPerpendicularUnit(Vector3 u, float eps)
    {
        // 选一个与 u 较远的坐标轴叉乘
        Vector3 pivot;
        float ax = MathF.Abs(u.X), ay = MathF.Abs(u.Y), az = MathF.Abs(u.Z);
        // Ties go to X and then Y, which keeps the choice deterministic for inputs such as
        // (1,1,1).
        if (ax <= ay && ax <= az) pivot = Vector3.UnitX;
        else if (ay <= ax && ay <= az) pivot = Vector3.UnitY;
        else pivot = Vector3.UnitZ;

        Vector3 perpUnnormalized = Vector3.Cross(u, pivot);
        float len = perpUnnormalized.Length();
        if (len < eps)
        {
            // 理论上不会发生，因为 pivot 是挑出来与 u 远离的轴
            // 但为了极端安全，再换一个轴试试
            pivot = (pivot == Vector3.UnitX ? Vector3.UnitY : Vector3.UnitX);
            perpUnnormalized = Vector3.Cross(u, pivot);
            len = perpUnnormalized.Length();
            if (len < eps) throw new InvalidOperationException("无法构造垂直轴（输入向量异常）。");
        }
        return perpUnnormalized / len;
    }


    /// <summary>
    /// 关于任意直线对称的点（线上有中心点）
    /// </summary>
    /// <param name="point">原始点</param>
    /// <param name="axisPoint">轴上的任意点</param>
    /// <param name="axisDir">轴方向（不必单位化）</param>
    /// <param name="eps">数值阈值</param>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector3 MirrorPointAboutAxis(
        Vector3 point,
        Vector3 axisPoint,
        Vector3 axisDir,
        float eps = 1e-6f)
    {
        // 1) 基本检查
        if (axisDir.LengthSquared() < eps * eps)
            throw new ArgumentException("轴方向向量长度为 0。");

        // 2) 单位化轴方向
        var n = Vector3.Normalize(axisDir);

        // 3) 把相对向量投影到轴上
        var rel = point - axisPoint;
        // proj is the component of rel along the axis; reflecting keeps proj and flips the
        // perpendicular part. Example: point (1,1,0) about the X axis through the origin gives
        // (1,-1,0).
        var proj = Vector3.Dot(rel, n) * n;

        // 4) 反射 + 平移
        return (2 * proj) - rel + axisPoint;
    }
    /// <summary>
    /// 关于任意直线对称的点（线上有中心点(0, 0,0)）
    /// </summary>
    /// <param name="point">原始点</param>
    /// <param name="axisDir">轴方向（不必单位化）</param>
    /// <param name="eps">数值阈值</param>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector3 MirrorPointAboutAxis(
        Vector3 point,
        Vector3 axisDir,
        float eps = 1e-6f)
    {
        // 1) 基本检查
        if (axisDir.LengthSquared() < eps * eps)
            throw new ArgumentException("轴方向向量长度为 0。");

        // 2) 单位化轴方向
        var n = Vector3.Normalize(axisDir);

        // 3) 把相对向量投影到轴上
        Vector3 proj = Vector3.Dot(point, n) * n;

        // 4) 反射
        return (2 * proj) - point;
    }
    /// <summary>
    /// 关于任意直线对称的点（线上有中心点(0, 0)）
    /// </summary>
    /// <param name="point">原始点</param>
    /// <param name="axisDir">轴方向（不必单位化）</param>
    /// <param name="eps">数值阈值</param>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector2 MirrorPointAboutAxis(
        Vector2 point,
        Vector2 axisDir,
        float eps = 1e-6f)
    {
        // 1) 基本检查
        if (axisDir.LengthSquared() < eps * eps)
            throw new ArgumentException("轴方向向量长度为 0。");

        // 2) 单位化轴方向
        var n = Vector2.Normalize(axisDir);

        // 3) 把相对向量投影到轴上
        Vector2 proj = Vector2.Dot(point, n) * n;

        // 4) 反射
        return 2 * proj - point;
    }
    /// <summary>
    /// 关于任意直线对称的点（线上有中心点）
    /// </summary>
    /// <param name="point">原始点</param>
    /// <param name="axisPoint">轴上的任意点</param>
    /// <param name="axisDir">轴方向（不必单位化）</param>
    /// <param name="eps">数值阈值</param>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector2 MirrorPointAboutAxis(
        Vector2 point,
        Vector2 axisPoint,
        Vector2 axisDir,
        float eps = 1e-6f)
    {
        // 1) 基本检查
        if (axisDir.LengthSquared() < eps * eps)
            throw new ArgumentException("轴方向向量长度为 0。");

        // 2) 单位化轴方向
        var n = Vector2.Normalize(axisDir);

        // 3) 把相对向量投影到轴上
        var rel = point - axisPoint;
        // Same reflection formula as the 3D overload: 2·proj − rel, then add axisPoint back.
        var proj = Vector2.Dot(rel, n) * n;

        // 4) 反射 + 平移
        return (2 * proj) - rel + axisPoint;
    }

    /// <summary>
    /// 关于任意三维空间直线做对称变换 --- 只针对二维平面里的图形做对称变换
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector3 MirrorPointAboutAxisXY(
    Vector3 point,
    Vector2 axisDir,
    float eps = 1e-6f)
    {
        // 合法性：axisDir 不能是零向量
        if (axisDir.LengthSquared() < eps * eps)
            throw new ArgumentException("axisDir 长度为 0。");

        // 单位化
        Vector2 nXY = Vector2.Normalize(axisDir);

        // Z is dropped for the reflection and restored unchanged afterwards.
        Vector2 p = new(point.X, point.Y);

        Vector2 projectionMagnitudeVector = Vector2.Dot(p, nXY) * nXY;   // 投影向量（平面）
        Vector2 mirrorPointXY = 2 * projectionMagnitudeVector - p;

        // 仅改 XY，保持 Z 不变
        return new Vector3(mirrorPointXY.X, mirrorPointXY.Y, point.Z);
    }
    /// <summary>
    /// 关于任意三维空间直线做对称变换 --- 只针对二维平面里的图形做对称变换
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector3 MirrorPointAboutAxisXY(
        Vector3 point,
        Vector2 axisPointXY,
        Vector2 axisDir,
        float eps = 1e-6f)
    {
        // 合法性：axisDir 不能是零向量
        if (axisDir.LengthSquared() < eps * eps)
            throw new ArgumentException("axisDir 长度为 0。");

        // 单位化
        Vector2 nXY = Vector2.Normalize(axisDir);

        Vector2 p = new(point.X, point.Y);
        // The axis passes through axisPointXY in the XY plane; Z is carried through unchanged.
        Vector2 rel = p - axisPointXY;
        Vector2 projectionVector = Vector2.Dot(rel, nXY) * nXY;   // 投影向量（平面）

        // 反射（落脚点公式）
        Vector2 mirrorPointXY = 2 * projectionVector - rel + axisPointXY;

        // 仅改 XY，保持 Z 不变
        return new Vector3(mirrorPointXY.X, mirrorPointXY.Y, point.Z);
    }


    /// <summary>
    /// 返回直线A点起，在 A→B 方向上，沿直线行进 l 的点
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    internal static Vector3 PointAlongLine(Vector3 a, Vector3 b, float l, float eps = 1e-6f)
    {
        // 方向向量
        Vector3 dir = b - a;
        float length = dir.Length();

        // If l is negative, the result is on the far side of a, away from b.
        if (length < eps)
            throw new ArgumentException("点 a 和 b 重合，无法定义直线方向。");

        // 单位方向向量
        Vector3 dirN = dir / length;

        // 基于 A 点前进 l
        return a + dirN * l;
    }

    /// <summary>
    /// 已知三维点 p，给定一个方向向量 d，方向向量的起始点是 p, 返回：
    ///     沿着 d 方向前进距离 l 后的到达点。
    /// </summary>
    internal static Vector3 MovePoint(Vector3 p, Vector3 direction, float distance, float eps = 1e-6f)
    {
        // 方向向量长度
        float len = direction.Length();
        // The direction is normalized, so only distance sets how far the point moves; (0,0,2) with
        // distance 3 moves +3 along Z.
        if (len < eps)
            throw new ArgumentException("方向向量 d 的长度为 0，无法定义移动方向。");

        // 单位方向
        Vector3 dir = direction / len;

        // 沿 dir 前进 distance
        return p + dir * distance;
    }

}
