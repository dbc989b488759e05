/*
 * Second-order low-pass filter with Q = 1/√2 that processes one sample per call. Its coefficients
 * are fixed at construction, and the last two inputs and outputs are kept as state.
 */
using System;

namespace MotionHost.Modules.Joystick.ViewModels;

class LowPassFilter_7Axis
{
    private double y1;
    private double y2;
    private double x1;
    private double x2;
    private double a0;
    private double a1;
    private double a2;
    private double b1;
    private double b2;

    /// <summary>
    /// 2nd order low pass filter
    /// </summary>
    /// <param name="fc">Cutoff frequency</param>
    /// <param name="fs">Sampling frequency</param>
    public LowPassFilter_7Axis(double fc, double fs)
    {
        var Q = 1.0 / Math.Sqrt(2.0);
        var w0 = 2 * Math.PI * fc / fs;
        var alpha = Math.Sin(w0) / (2.0 * Q);
        var cos = Math.Cos(w0);

        a0 = (1 - cos) / 2.0;
        a1 = 1 - cos;
        a2 = (1 - cos) / 2.0;
        b1 = -2.0 * cos;
        b2 = 1 - alpha;

        // After dividing by 1 + alpha the DC gain is exactly 1, so a constant input settles to the
        // same value. The state starts at zero, so the first outputs rise from 0.
        var norm = 1.0 / (1 + alpha);
        a0 *= norm;
        a1 *= norm;
        a2 *= norm;
        b1 *= norm;
        b2 *= norm;
    }

    public float Apply(float x0)
    {
        var result = (float)(a0 * x0 + a1 * x1 + a2 * x2 - b1 * y1 - b2 * y2);
        x2 = x1;
        x1 = x0;
        y2 = y1;
        y1 = result;
        return result;
    }
}
