/*
 * Interpolates a double between From and To over Duration, optionally reshaping progress with an
 * easing function such as the static elastic and cubic curves defined here.
 */
namespace ValteNo.CommonModule;

public class DoubleAnimation
{
    public DoubleAnimation()
    {
    }
    public DoubleAnimation(double from, double to, double duration)
    {
        From = from;
        To = to;
        Duration = duration;
    }
    public double From { get; set; }
    public double To { get; set; }
    public double Duration { get; set; }
    public Func<double, double> Easing { get; set; }

    public double GetValue(double time)
    {
        // Progress is not clamped. Without easing, From 0, To 100 and Duration 2 give 25 at time
        // 0.5 and 150 at time 3. A Duration of 0 makes progress non-finite.
        double progress = time / Duration;
        if (Easing != null)
        {
            return From + (To - From) * Easing(progress);
        }
        return From + (To - From) * progress;
    }

    public static double EaseInElastic(double t)
    {
        if (t == 0d) return 0d;
        if (Math.Abs(t - 1d) < 0.0001d) return 1d;
        return -Math.Pow(2d, 10d * t - 10d) * Math.Sin((t * 10d - 10.75d) * ((Math.PI * 2d) / 3d));
    }

    public static double EaseOutElastic(double t)
    {
        if (t == 0d) return 0d;
        if (Math.Abs(t - 1d) < 0.0001d) return 1d;
        // The curve overshoots 1 before settling: at t 0.1 it is 0.5 times sin(pi/6) plus 1, which
        // is 1.25.
        return Math.Pow(2d, -10d * t) * Math.Sin((t * 10d - 0.75d) * ((Math.PI * 2d) / 3d)) + 1d;
    }

    public static double EaseInOutElastic(double t)
    {
        if (t == 0d) return 0d;
        if (Math.Abs(t - 1d) < 0.0001d) return 1d;
        return t < 0.5d
            ? -(Math.Pow(2d, 20d * t - 10d) * Math.Sin((20d * t - 11.125d) * ((Math.PI * 2d) / 4.5d))) / 2d
            : (Math.Pow(2d, -20d * t + 10d) * Math.Sin((20d * t - 11.125d) * ((Math.PI * 2d) / 4.5d))) / 2d + 1d;
    }

    public static double CubicEaseOut(double t, double b = 0d, double c = 1d, double d = 1d)
    {
        // Assigns t/d - 1 back into t and then cubes it: t 0.5 with the default arguments gives
        // (-0.5)^3 + 1 = 0.875.
        return c * ((t = t / d - 1d) * t * t + 1d) + b;
    }
}
