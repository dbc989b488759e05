/*
 * A second-order recursive low-pass over a configurable number of channels, each keeping two
 * samples of input and output history. Coefficients are recomputed on every call from the damping
 * and cutoff passed in, so they can change between calls.
 */
using System;

namespace MotionHost.Cueing;
public class DynamicLowPassFilter(double ts, int chanelCount = 3)
{
    /// <summary>
    /// Rejects a count below 1 before the history arrays are sized.
    /// </summary>
    private readonly int _chanelCount = chanelCount > 0 
        ? chanelCount 
        : throw new ArgumentException("ChannelCount cannot be less than 1.");
    private readonly double[] _inputPre = new double[chanelCount];
    private readonly double[] _inputPrePre = new double[chanelCount];
    private readonly double[] _outputPre = new double[chanelCount];
    private readonly double[] _outputPrePre = new double[chanelCount];
    private readonly double _ts = ts;
    
    public void Filter(double[] input, double[] output, double damp = 1.0, double cutoffFre = 1.0)
    {
        for (var i = 0; i < _chanelCount; i++)
        {
            var b0 = 0.0;
            var b1 = 0.0;
            // Only b2 is nonzero, so the input acts two samples late. DC gain is 1: with cutoff 3
            // and ts 0.01, b2 = 0.0009, a1 = 1.94 and a2 = −0.9409, and 1 − a1 − a2 = 0.0009 = b2.
            var b2 = cutoffFre * cutoffFre * _ts * _ts;
            var a1 = 2.0 - (2.0 * damp * cutoffFre * _ts);
            var a2 = (2.0 * damp * cutoffFre * _ts) - (cutoffFre * cutoffFre * _ts * _ts) - 1.0;

            output[i] = b0 * input[i] + b1 * _inputPre[i] + b2 * _inputPrePre[i] + a1 * _outputPre[i] + a2 * _outputPrePre[i];
            // History shifts only after the output is computed.
            _inputPrePre[i] = _inputPre[i];
            _inputPre[i] = input[i];
            _outputPrePre[i] = _outputPre[i];
            _outputPre[i] = output[i];
        }
    }
    
    /// <summary>
    /// Filling all history with one value makes a constant input of that value pass through
    /// unchanged from the first call.
    /// </summary>
    public void SetInitialValues(double[] xInit)
    {
        for (var i = 0; i < _chanelCount; i++)
        {
            _inputPre[i] = xInit[i];
            _inputPrePre[i] = xInit[i];
            _outputPre[i] = xInit[i];
            _outputPrePre[i] = xInit[i];
        }
    }

    public void Reset()
    {
        Array.Fill(_inputPre, 0.0);
        Array.Fill(_inputPrePre, 0.0);
        Array.Fill(_outputPre, 0.0);
        Array.Fill(_outputPrePre, 0.0);
    }
}
