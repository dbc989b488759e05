/*
 * A three-channel second-order high-pass with coefficients rebuilt on every call. Its numerator 1,
 * −2, 1 is a second difference of the input, so a constant or steadily ramping input settles to
 * zero output. The feedback terms match the recursive low-pass.
 */
using System;

namespace MotionHost.Cueing;
public class HighPassFilter(double ts)
{
    private readonly double[] _inputPre = new double[3];
    private readonly double[] _inputPrePre = new double[3];
    private readonly double[] _outputPre = new double[3];
    private readonly double[] _outputPrePre = new double[3];
    private readonly double _ts = ts;

    public void Filter(double[] input, double[] output, double damp = 1.0, double cutoffFre = 1.5)
    {
        for (var i = 0; i < 3; i++)
        {
            var b0 = 1.0;
            var b1 = -2.0;
            var b2 = 1.0;
            var a1 = 2.0 - (2.0 * damp * cutoffFre * _ts);
            var a2 = (2.0 * damp * cutoffFre * _ts) - (cutoffFre * cutoffFre * _ts * _ts) - 1.0;

            // History shifts after the output is formed, so the next call sees this sample as the
            // previous one.
            output[i] = b0 * input[i] + b1 * _inputPre[i] + b2 * _inputPrePre[i] + a1 * _outputPre[i] + a2 * _outputPrePre[i];
            _inputPrePre[i] = _inputPre[i];
            _inputPre[i] = input[i];
            _outputPrePre[i] = _outputPre[i];
            _outputPre[i] = output[i];
        }
    }

    /// <summary>
    /// Zeroing lets the next input be treated as a step from rest.
    /// </summary>
    public void Reset()
    {
        Array.Fill(_inputPre, 0.0);
        Array.Fill(_inputPrePre, 0.0);
        Array.Fill(_outputPre, 0.0);
        Array.Fill(_outputPrePre, 0.0);
    }
}
