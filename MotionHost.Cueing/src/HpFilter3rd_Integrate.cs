/*
 * A three-channel discrete filter for s / ((s + w1)(s² + 2ζw2 s + w2²)), a third-order high-pass
 * followed by double integration, which turns acceleration into displacement in a single step. It
 * uses the bilinear substitution s = (2/ts)(1 − z⁻¹)/(1 + z⁻¹) and keeps three samples of history.
 */
using System;

namespace MotionHost.Cueing;
public class HpFilter3rd_Integrate
{
    private readonly double _ts;
    private readonly double[] _inputPre = new double[3];
    private readonly double[] _inputPre2 = new double[3];
    private readonly double[] _inputPre3 = new double[3];
    private readonly double[] _outputPre = new double[3];
    private readonly double[] _outputPre2 = new double[3];
    private readonly double[] _outputPre3 = new double[3];
    private double a1;
    private double a2;
    private double a3;
    private double b0;
    private double b1;
    private double b2;
    private double b3;

    public HpFilter3rd_Integrate(double ts, double damp = 1.0, double cutoffFre2rd = 2.0, double cutoffFre1rd = 2.0)
    {
        _ts = ts;
       
        // These are the expanded denominator coefficients: cutoffFre2rd is the second-order pair's
        // frequency and cutoffFre1rd the first-order pole.
        double w3a = cutoffFre1rd + (2 * damp * cutoffFre2rd);
        double w2a = (2 * damp * cutoffFre2rd * cutoffFre1rd) + (cutoffFre2rd * cutoffFre2rd);
        double w1a = cutoffFre1rd * (cutoffFre2rd * cutoffFre2rd);
        double d = 2.0 / _ts;

        double v = d * d * d;
        double v1 = w3a * (d * d);
        double v2 = w2a * d;
        double v3 = w1a;
        double sum = v + v1 + v2 + v3;

        // The numerator d(1 + z⁻¹ − z⁻² − z⁻³) comes from the bilinear form of s times (1 + z⁻¹)³.
        // Dividing by sum normalises the leading denominator term to 1.
        b0 = d / sum;
        b1 = d / sum;
        b2 = -d / sum;
        b3 = -d / sum;
        
        // Denominator terms are negated here so Filter3rd can add them.
        a1 = -((-3 * v) - v1 + v2 + (3 * v3)) / sum;
        a2 = -((3 * v) - v1 - v2 + (3 * v3)) / sum;
        a3 = -(-v + v1 - v2 + v3) / sum;
    }

    public void Filter3rd(double[] input, double[] output)
    {
        for (var i = 0; i < 3; i++)
        {
            // Overwrites the output with the full filtered value on every call.
            output[i] = b0 * input[i] + b1 * _inputPre[i] + b2 * _inputPre2[i] + b3 * _inputPre3[i] + a1 * _outputPre[i] + a2 * _outputPre2[i] + a3 * _outputPre3[i];
            _inputPre3[i] = _inputPre2[i];
            _inputPre2[i] = _inputPre[i];
            _inputPre[i] = input[i];
            _outputPre3[i] = _outputPre2[i];
            _outputPre2[i] = _outputPre[i];
            _outputPre[i] = output[i];
        }
    }

    /// <summary>
    /// Zeroing all six histories makes the next call start from rest.
    /// </summary>
    public void Reset()
    {
        Array.Fill(_inputPre, 0.0);
        Array.Fill(_inputPre2, 0.0);
        Array.Fill(_inputPre3, 0.0);
        Array.Fill(_outputPre, 0.0);
        Array.Fill(_outputPre2, 0.0);
        Array.Fill(_outputPre3, 0.0);
    }
}
