/*
 * A running-sum integrator for three channels: each call adds input times ts to a total and copies
 * the total out. For example, an input of 2 at ts 0.01 reaches 2.0 after 100 calls.
 */
using System;
namespace MotionHost.Cueing;
public class SingleIntegrator
{
    private readonly double[] _integratedValue = new double[3];
    private readonly double[] _previousValue = new double[3];

    public void Integrate(double[] input, double ts, double[] output)
    {
        for (var i = 0; i < 3; i++)
        {
            _integratedValue[i] += input[i] * ts;
            output[i] = _integratedValue[i];
            _previousValue[i] = input[i];
        }
    }

    /// <summary>
    /// Zeroing restarts the totals from 0.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_integratedValue, 0, _integratedValue.Length);
        Array.Clear(_previousValue, 0, _previousValue.Length);
    }
}
