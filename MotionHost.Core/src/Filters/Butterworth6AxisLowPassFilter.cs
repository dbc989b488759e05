/*
 * Smooths six channels at once with a second-order low-pass filter per channel. All channels share
 * coefficients that the constructor computes from cutoff fc and sample rate fs using Q = 1/√2.
 * Each channel keeps its last two inputs and outputs, so Apply is meant to be called once per
 * sample, in order, at rate fs. SetInitialValues or Clear set that history before a new stream.
 */
namespace MotionHost.Core.Filters;

public class Butterworth6AxisLowPassFilter
{
    private double a0 { get; }
    private double a1 { get; } 
    private double a2 { get; }
    private double b1 { get; }
    private double b2 { get; }

    private readonly double[] y1 = new double[6];
    private readonly double[] y2 = new double[6];
    private readonly double[] x1 = new double[6];
    private readonly double[] x2 = new double[6];

    public Butterworth6AxisLowPassFilter(double fc, double fs)
    {
        var Q = 1.0 / Math.Sqrt(2.0);

        var w0 = 2.0 * Math.PI * fc / fs;
        var alpha = Math.Sin(w0) / (2 * Q);
        var cosW0 = Math.Cos(w0);

        a0 = (1.0 - cosW0) / 2.0;
        a1 = 1.0 - cosW0;
        a2 = (1.0 - cosW0) / 2.0;
        b1 = -2 * cosW0;
        b2 = 1.0 - alpha;

        // Dividing by 1 + alpha normalizes the recursion. For example, fc = fs/4 gives w0 = π/2
        // and alpha ≈ 0.7071, then a0 ≈ 0.2929, a1 ≈ 0.5858, a2 ≈ 0.2929, b1 = 0 and b2 ≈ 0.1716.
        // Then a0+a1+a2−b1−b2 = 1, so a constant input passes unchanged.
        var k = 1.0 / (1 + alpha);

        a0 *= k;
        a1 *= k;
        a2 *= k;
        b1 *= k;
        b2 *= k;
    }

    public void Apply(float[] x0, ref float[] y0)
    {
        for (var i = 0; i < 6; i++)
        {
            // b1 and b2 are subtracted, so they hold the feedback terms. x0 and y0 need at least
            // six elements.
            y0[i] = (float)(a0 * x0[i] + a1 * x1[i] + a2 * x2[i] - b1 * y1[i] - b2 * y2[i]);

            x2[i] = x1[i];
            x1[i] = x0[i];

            y2[i] = y1[i];
            y1[i] = y0[i];
        }
    }

    public void SetInitialValues(float[] xInit)
    {
        // Filling all four histories with the input makes a steady input come out unchanged from
        // the first Apply, because the coefficients give unity gain at DC. Clear instead starts
        // from zero, so the output ramps up toward the input.
        for (var i = 0; i < x1.Length; i++)
        {
            x1[i] = xInit[i];
            x2[i] = xInit[i];
            y1[i] = xInit[i];
            y2[i] = xInit[i];
        }
    }

    public void Clear()
    {
        Array.Clear(y1);
        Array.Clear(y2);
        Array.Clear(x1);
        Array.Clear(x2);
    }

}
