/*
 * Provides cubic Hermite interpolation in three forms. The double and float array overloads
 * resample evenly spaced samples to a new length, using central-difference tangents inside and
 * one-sided differences at the ends. The RPoint overload fills output points at integer x = 0, 1,
 * 2 and so on from control points with arbitrary x. Its per-segment tangents come from
 * ConvertPointsToParameters, which limits them in the Fritsch-Carlson manner to curb overshoot.
 * Every path ends in CubicHermiteInterpolation or its float twin, and both clamp t to [0,1], so no
 * segment is extrapolated.
 */
using MotionHost.Script;

namespace MotionHost.ValteNo.CommonModule;

public static class Hermite
{
    /// <summary>
    /// Neighbouring control points closer than this in x make EstimateDerivative throw instead of
    /// producing a huge slope.
    /// </summary>
    public const double MinControlPointXDistance = 0.001;

    /// <summary>
    /// 三次Hermite插值
    /// </summary>
    /// <param name="pointsY">Y坐坐标数组</param>
    /// <param name="newLength">插值结果长度</param>
    public static double[] Interpolation(double[] pointsY, int newLength)
    {
        int n = pointsY.Length; // n：点数
        if (n == 0 || newLength <= 0)
        {
            return Array.Empty<double>();
        }

        // A single output takes the first sample, not an average of the samples.
        if (newLength == 1)
        {
            return new[] { pointsY[0] };
        }

        double[] result = new double[newLength];

        // 只有一个控制点：所有插值点等于它
        if (n == 1)
        {
            for (int i = 0; i < newLength; i++)
                result[i] = pointsY[0];
            return result;
        }

        // ---------- 1. 计算控制点处的初始斜率（Catmull-Rom） ----------
        double[] tangent = new double[n];

        // 端点使用向前/向后差分
        tangent[0] = pointsY[1] - pointsY[0];
        // Tangents are in y per sample index, matching the unit spacing that is passed to the core
        // function below.
        for (int i = 1; i < n - 1; i++)
        {
            tangent[i] = (pointsY[i + 1] - pointsY[i - 1]) / 2.0;
        }

        tangent[n - 1] = pointsY[n - 1] - pointsY[n - 2];

        // ---------- 2. 对每个插值点求解 ----------
        // 将插值点均匀分布在 X 轴上
        double deltaX = (n - 1) / (double)(newLength - 1);

        // Outputs are spread so the first lands on sample 0 and the last on sample n-1. For
        // example, n = 3 and newLength = 5 give deltaX 0.5 and positions 0, 0.5, 1, 1.5 and 2.
        for (int outIdx = 0; outIdx < newLength; outIdx++)
        {
            double pos = outIdx * deltaX;
            // Truncation picks the left sample of the segment. At pos 2 with n = 3, i2 would be 3,
            // so the boundary branch moves back to segment [1,2], where t = 1 returns sample 2.
            int i1 = (int)pos;
            int i2 = i1 + 1;

            // 边界处理：确保最后两个点只有一个有效区间
            if (i2 >= n)
            {
                i2 = n - 1;
                i1 = n - 2;
                if (i1 < 0)
                {
                    i1 = 0;
                } // 防止n=1的特殊情况（上面已处理，保险起见）
            }

            // 如果两个索引相等（例如 newLength>n 但有重复），直接取该点
            if (i1 == i2)
            {
                result[outIdx] = pointsY[i1];
                continue;
            }

            // 调用核心插值函数，传入区间两端的点和斜率
            (double x0, double y0, double dy0) = (i1, pointsY[i1], tangent[i1]);
            (double x1, double y1, double dy1) = (i2, pointsY[i2], tangent[i2]);
            // The integer indices are passed as x0 and x1, so h = 1 and t is the fractional part
            // of pos.
            result[outIdx] = CubicHermiteInterpolation(i1, y0, dy0, i2, y1, dy1, pos);
        }

        return result;
    }

    /// <summary>
    /// 三次Hermite插值【单精度版本】
    /// </summary>
    /// <param name="pointsY">Y坐坐标数组</param>
    /// <param name="newLength">插值结果长度</param>
    public static float[] Interpolation(float[] pointsY, int newLength)
    {
        // Single-precision copy of the double overload, with the same edge cases and spacing
        // rules.
        int n = pointsY.Length; // n：点数
        if (n == 0 || newLength <= 0)
        {
            return Array.Empty<float>();
        }

        if (newLength == 1)
        {
            return new[] { pointsY[0] };
        }

        float[] result = new float[newLength];

        // 只有一个控制点：所有插值点等于它
        if (n == 1)
        {
            for (int i = 0; i < newLength; i++)
                result[i] = pointsY[0];
            return result;
        }

        // ---------- 1. 计算控制点处的初始斜率（Catmull-Rom） ----------
        float[] tangent = new float[n];

        // 端点使用向前/向后差分
        tangent[0] = pointsY[1] - pointsY[0];
        for (int i = 1; i < n - 1; i++)
        {
            tangent[i] = (pointsY[i + 1] - pointsY[i - 1]) / 2.0f;
        }

        tangent[n - 1] = pointsY[n - 1] - pointsY[n - 2];

        // ---------- 2. 对每个插值点求解 ----------
        // 将插值点均匀分布在 X 轴上
        float deltaX = (n - 1) / (float)(newLength - 1);

        for (int outIdx = 0; outIdx < newLength; outIdx++)
        {
            float pos = outIdx * deltaX;
            int i1 = (int)pos;
            int i2 = i1 + 1;

            // 边界处理：确保最后两个点只有一个有效区间
            if (i2 >= n)
            {
                i2 = n - 1;
                i1 = n - 2;
                if (i1 < 0)
                {
                    i1 = 0;
                } // 防止n=1的特殊情况（上面已处理，保险起见）
            }

            // 如果两个索引相等（例如 newLength>n 但有重复），直接取该点
            if (i1 == i2)
            {
                result[outIdx] = pointsY[i1];
                continue;
            }

            // 调用核心插值函数，传入区间两端的点和斜率
            (float x0, float y0, float dy0) = (i1, pointsY[i1], tangent[i1]);
            (float x1, float y1, float dy1) = (i2, pointsY[i2], tangent[i2]);
            // Uses the float core, so no intermediate value is widened to double.
            result[outIdx] = CubicHermiteInterpolationF(i1, y0, dy0, i2, y1, dy1, pos);
        }

        return result;
    }


    /// <summary>
    /// Writes into existing points in place: list position k gets X = k and Y from the segment
    /// containing x = k. Points must therefore be pre-filled, and control X values must ascend.
    /// Positions before the first control X get that point's Y because t is clamped. Positions past
    /// the last control X are left untouched.
    /// </summary>
    public static void Interpolation(IList<RPoint> controlPoints, List<RPoint> points)
    {
        if (controlPoints.Count < 2)
        {
            throw new ApplicationException("至少需要2个点才能进行插值.");
        }

        // 预计算每段系数，避免 points 循环内反复索引 RPoint List。
        List<(double x0, double y0, double dy0, double x1, double y1, double dy1)> parameters =
            ConvertPointsToParameters(controlPoints);

        // Both cursors only move forward, so the fill is one pass over segments and points
        // together.
        int controlIndex = 0;
        int pointIndex = 0;

        while (pointIndex < points.Count)
        {
            // Moves to the first segment whose right end reaches the current x. With control X
            // values 0, 10 and 20, x = 15 skips [0,10] and uses [10,20].
            while (controlIndex < parameters.Count && pointIndex > controlPoints[controlIndex + 1].X)
            {
                controlIndex++;
            }

            if (controlIndex >= parameters.Count)
            {
                break;
            }

            // 当前插值点x在两个控制点区间[x0,x1]内，计算其插值的y值。
            double y = CubicHermiteInterpolation(
                parameters[controlIndex].x0,
                parameters[controlIndex].y0,
                parameters[controlIndex].dy0,
                parameters[controlIndex].x1,
                parameters[controlIndex].y1,
                parameters[controlIndex].dy1,
                pointIndex);

            // X is overwritten with the list position, so any X already stored in the point is
            // ignored.
            points[pointIndex].X = pointIndex;
            points[pointIndex].Y = y;
            pointIndex++;
        }
    }

    /// <summary>
    /// Returns one tuple per adjacent pair of control points, holding both endpoints and their
    /// limited tangents.
    /// </summary>
    private static List<(double x0, double y0, double dy0, double x1, double y1, double dy1)> ConvertPointsToParameters(
        IList<RPoint> points)
    {
        double[] slopes = new double[points.Count - 1];
        // 第一步：计算每个控制区间线性插值的斜率
        for (int i = 0; i < points.Count - 1; i++)
        {
            // Equal or nearly equal X values, less than MinControlPointXDistance apart, throw
            // ArgumentException here.
            slopes[i] = EstimateDerivative(points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y);
        }

        // 第二步：计算控制点的导数（切线斜率）
        double[] tangents = new double[points.Count];
        // 端点使用相邻区间的斜率
        tangents[0] = slopes[0];
        // 内部点使用相邻两点的简单中心的差分，符合三次 Hermite 插值中，由控制点处的斜率直接与多项式导数比较。
        for (int i = 1; i < points.Count - 1; i++)
        {
            // The interior tangent is the secant across both neighbours; points (0,0), (1,1) and
            // (3,5) give 5/3 at x = 1.
            tangents[i] = EstimateDerivative(points[i - 1].X, points[i - 1].Y, points[i + 1].X, points[i + 1].Y);
        }

        tangents[tangents.Length - 1] = slopes[slopes.Length - 1];

        // 第三步：单调性保护优化 tangents。 slope为该区间线性插值的斜率，tangent为该控制点处插值的导数。
        // Hermite 插值不保证保形，必须在控制点处限制 tangents，否则段内曲线可能超过相邻控制点的函数值范围。
        // Fritsch-Carlson 的思路是：若线性区间斜率符号变化，端点 tangent 置 0。
        // 最后按 3 倍较小斜率限制 |m|，避免 tangent 相对 slope 过大造成额外振荡。
        for (int i = 0; i < tangents.Length; i++)
        {
            // At the two ends both slopes are the single adjacent one, so an end tangent, already
            // equal to that slope, passes the checks unchanged.
            double prevSlope = i > 0 ? slopes[i - 1] : slopes[0];
            double nextSlope = i < slopes.Length ? slopes[i] : slopes[slopes.Length - 1];
            // A peak, a valley or a flat neighbouring segment gets a zero tangent. For example,
            // slopes 2 then -1 give a product of -2 and a tangent of 0, so the curve cannot rise
            // past the peak.
            if (prevSlope * nextSlope <= 0.0)
            {
                tangents[i] = 0.0;
            }
            else
            {
                // Example: points (0,0), (1,1) and (11,41) give slopes 1 and 4. The secant 41/11 ≈
                // 3.73 is then capped to 3.
                double maxTangent = 3.0 * Math.Min(Math.Abs(prevSlope), Math.Abs(nextSlope));
                if (Math.Abs(tangents[i]) > maxTangent)
                {
                    tangents[i] = Math.Sign(tangents[i]) * maxTangent;
                }
            }
        }

        // 第四步：按区间生成插值参数，供后续计算y值
        List<(double x0, double y0, double dy0, double x1, double y1, double dy1)>
            parameters = new(points.Count - 1);
        for (int i = 0; i < points.Count - 1; i++)
        {
            RPoint p0 = points[i];
            RPoint p1 = points[i + 1];
            parameters.Add((p0.X, p0.Y, tangents[i], p1.X, p1.Y, tangents[i + 1]));
        }

        return parameters;
    }

    /// <summary>
    /// 两点连线的斜率
    /// </summary>
    private static double EstimateDerivative(double x0, double y0, double x1, double y1)
    {
        if (Math.Abs(x1 - x0) < MinControlPointXDistance)
        {
            throw new ArgumentException("x1 和 x0 必须不相等！");
        }

        return (y1 - y0) / (x1 - x0);
    }

    /// <summary>
    /// 使用Hermite插值法计算点x的值（内部双精度）；方便传入索引。
    /// </summary>
    /// <param name="x">点x。</param>
    public static double CubicHermiteInterpolation(double x0, double y0, double dy0, double x1, double y1,
        double dy1, double x)
    {
        // A segment of zero width returns the midpoint, so (0,2) to (0,4) gives 3.
        double h = x1 - x0;
        if (Math.Abs(x0 - x1) < 1e-9)
        {
            return (y0 + y1) / 2.0; // 防止除以零
        }

        // t runs from 0 to 1 across the segment. Tangents are multiplied by h in the formula
        // because they are per unit of x, while t is per segment.
        double t = (x - x0) / h;

        // 约束在 [0,1] 之间，避免外推（防止控制点索引错误传入机制）
        if (t < 0)
        {
            t = 0;
        }

        if (t > 1)
        {
            t = 1;
        }

        // 埃尔米特基函数
        double h00 = 2 * t * t * t - 3 * t * t + 1;
        double h10 = t * t * t - 2 * t * t + t;
        double h01 = -2 * t * t * t + 3 * t * t;
        double h11 = t * t * t - t * t;

        // 插值公式
        return y0 * h00 + dy0 * h * h10 + y1 * h01 + dy1 * h * h11;
    }

    /// <summary>
    /// 使用Hermite插值法计算点x的值（内部单精度）；方便传入索引。
    /// </summary>
    /// <param name="x">点x。</param>
    public static float CubicHermiteInterpolationF(float x0, float y0, float dy0,
        float x1, float y1, float dy1, float x)
    {
        // Single-precision twin of CubicHermiteInterpolation, with the same zero-width and
        // clamping rules.
        float h = x1 - x0;
        if (Math.Abs(x0 - x1) < 1e-9)
        {
            return (y0 + y1) / 2.0f; // 防止除以零
        }

        float t = (x - x0) / h;

        // 约束在 [0,1] 之间，避免外推（防止控制点索引错误传入机制）
        if (t < 0)
        {
            t = 0;
        }

        if (t > 1)
        {
            t = 1;
        }

        // 埃尔米特基函数
        float h00 = 2 * t * t * t - 3 * t * t + 1;
        float h10 = t * t * t - 2 * t * t + t;
        float h01 = -2 * t * t * t + 3 * t * t;
        float h11 = t * t * t - t * t;

        // 插值公式
        return y0 * h00 + dy0 * h * h10 + y1 * h01 + dy1 * h * h11;
    }
}
