/*
 * Low-pass biquad applied to six channels at once, with shared coefficients and separate
 * two-sample history per channel, kept between Apply calls.
 */
using System;

namespace MotionHost.Core.Filters
{
    public class MultiAxisLowPassFilter
    {
        double a0 { get; }
        double a1 { get; }
        double a2 { get; }
        double b1 { get; }
        double b2 { get; }

        double[] y1 = new double[6];
        double[] y2 = new double[6];
        double[] x1 = new double[6];
        double[] x2 = new double[6];

        /// <summary>
        /// fc and fs must share a unit, and normalising by 1 + alpha gives a steady-state gain of
        /// 1. For example, fc 10 and fs 100 give a0 0.0675, a1 0.1349, b1 -1.1430 and b2 0.4128, so
        /// the numerator sum 0.2699 equals 1 + b1 + b2.
        /// </summary>
        public MultiAxisLowPassFilter(double fc, double fs)
        {
            double q = 1 / Math.Sqrt(2);
            double omega_c = 2 * Math.PI * fc / fs;
            double alpha = Math.Sin(omega_c) / (2 * q);
            double cos_w0 = Math.Cos(omega_c);

            a0 = (1 - cos_w0) / 2;
            a1 = 1 - cos_w0;
            a2 = (1 - cos_w0) / 2;
            b1 = -2 * cos_w0;
            b2 = (1 - alpha);

            // normalize
            double a_0 = 1 / (1 + alpha);
            this.a0 = this.a0 * a_0;
            this.a1 = this.a1 * a_0;
            this.a2 = this.a2 * a_0;
            this.b1 = this.b1 * a_0;
            this.b2 = this.b2 * a_0;
        }

        public void Apply(float[] x0, ref float[] y0) {
            for (int i = 0; i < 6; i++)
            {
                // History shifts only after the output is computed, so x1, x2, y1 and y2 still
                // hold the previous two samples here; both arrays need at least six elements.
                y0[i] = (float)(a0 * x0[i] + a1 * x1[i] + a2 * x2[i] - b1 * y1[i] - b2 * y2[i]);
                x2[i] = x1[i];  // x(k-2)
                x1[i] = x0[i];  // x(k-1)
                y2[i] = y1[i];  // y(k-2)
                y1[i] = y0[i];  // y(k-1)
            }
        }

        /// <summary>Set x,y initial values</summary>
        public void SetInitialValues(float[] xInit)
        {
            // Equal inputs and outputs put each channel in steady state, so Apply with that input
            // returns it unchanged instead of ramping up from zero as it does after Clear.
            for(int i = 0;i < x1.Length; i++)
            {
                x1[i] = xInit[i];
                x2[i] = xInit[i];
                y1[i] = xInit[i];
                y2[i] = xInit[i];
            }
        }

        /// <summary>Clear x,y</summary>
        public void Clear()
        {
            Array.Clear(y1);
            Array.Clear(y2);
            Array.Clear(x1);
            Array.Clear(x2);
        }
    }
}
