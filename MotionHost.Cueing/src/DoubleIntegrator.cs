/*
 * Double-integrates a three-axis signal one sample per call, keeping per-axis running sums in
 * fields so each call builds on the last; Reset zeroes every sum.
 */
using System;

namespace MotionHost.Cueing;
public class DoubleIntegrator
{
    private readonly double[] _integrateValue = new double[3];
    private readonly double[] _doubleIntegrateValue = new double[3];
    private readonly double[] _integrateValuePre = new double[3];
    private readonly double[] _doubleIntegrateValuePre = new double[3];

    /// <summary>
    /// Both input and output must hold at least three elements.
    /// </summary>
    public void Integrate(double[] input, double[] output, double ts)
    {
        for (var i = 0; i < 3; i++)
        {
            // Rectangular integration, with the running sums carried across calls until Reset.
            _integrateValue[i] = (input[i] * ts) + _integrateValuePre[i];
            // Uses this step's fresh first sum: with ts 0.5 and input 2 starting from zero, the
            // first sum is 1, the second 0.5, and the output about 0.05.
            _doubleIntegrateValue[i] = (_integrateValue[i] * ts) + _doubleIntegrateValuePre[i];
            _integrateValuePre[i] = _integrateValue[i];
            _doubleIntegrateValuePre[i] = _doubleIntegrateValue[i];
            output[i] = _doubleIntegrateValue[i] * 0.1f; // 固定增益0.1
        }
    }

    public void Reset()
    {
        Array.Fill(_integrateValue, 0.0);
        Array.Fill(_doubleIntegrateValue, 0.0);
        Array.Fill(_integrateValuePre, 0.0);
        Array.Fill(_doubleIntegrateValuePre, 0.0);
    }
}
