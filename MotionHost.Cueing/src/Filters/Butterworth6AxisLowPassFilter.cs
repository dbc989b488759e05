/*
 * A six-channel biquad low-pass built from the cookbook formulas with Q = 1/√2, normalised by 1 +
 * alpha. Feedforward terms are named a0–a2 and feedback terms b1–b2, and it keeps two samples of
 * history per channel.
 */
using System;

namespace MotionHost.Cueing.Filters;

public class Butterworth6AxisLowPassFilter
{
    private double a0 {get;}
    private double a1 {get;}
    private double a2 {get;}
    private double b1 {get;}
    private double b2 {get;}
    private double[] y1 = new double[6];
    private double[] y2 = new double[6];
    private double[] x1 = new double[6];
    private double[] x2 = new double[6];

    /// <summary>
    /// For example, fc 10 and fs 100 give omega 0.628 and alpha 0.4156, which normalise to a0 = a2
    /// = 0.0675, a1 = 0.1349, b1 = −1.143 and b2 = 0.4128, for a DC gain of about 1.
    /// </summary>
    public Butterworth6AxisLowPassFilter(double fc, double fs)
    {
        var Q = 1.0/Math.Sqrt(2.0); 
        var omega = 2.0 * Math.PI * fc / fs;
        var alpha = Math.Sin(omega) / (2 * Q);
        var cosOmega = Math.Cos(omega);

        a0 = (1 - cosOmega) / 2;
        a1 = 1 - cosOmega;
        a2 = (1 - cosOmega) / 2;
        b1 = -2 * cosOmega;
        b2 = 1 - alpha;

        double a0n = 1 / (1 + alpha);
        a0 = a0n * a0;
        a1 = a0n * a1;
        a2 = a0n * a2;
        b1 = a0n * b1;
        b2 = a0n * b2;
    }
    
    /// <summary>
    /// Both arrays need at least six entries. History is held in double and rounded to float only
    /// on output.
    /// </summary>
    public void Apply(float[] x0, ref float[] y0)
    {
        for (var i = 0; i < 6; i++)
        {
            y0[i] = (float)(a0 * x0[i] + a1 * x1[i] + a2 * x2[i] - b1 * y1[i] - b2 * y2[i]);
            x2[i] = x1[i]; x1[i] = x0[i];
            y2[i] = y1[i]; y1[i] = y0[i];
        }
    }
    
    /// <summary>
    /// Sets the history as if xInit had been steady.
    /// </summary>
    public void SetInitialValues(float[] xInit)
    {
        for (var i = 0; i < x1.Length; i++)
        {
            x1[i] = xInit[i]; x2[i] = xInit[i];
            y1[i] = xInit[i]; y2[i] = xInit[i];
        }
    }
    
    /// <summary>
    /// Zeroing the history makes the next output react to new input alone.
    /// </summary>
    public void Clear()
    {
        Array.Clear(y1, 0, y1.Length);
        Array.Clear(y2, 0, y2.Length);
        Array.Clear(x1, 0, x1.Length);
        Array.Clear(x2, 0, x2.Length);
    }
}
