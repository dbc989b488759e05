/*
 * A single-precision copy of the recursive low-pass, with one history of two past inputs and
 * outputs per channel. Its coefficients are rebuilt on every call from the damping and cutoff
 * given.
 */
using System;

namespace MotionHost.Cueing;

public class DynamicLowPassFilterF(float ts, int chanelCount = 3)
{
    /// <summary>
    /// A count below 1 throws before any history array is allocated.
    /// </summary>
    private readonly int _chanelCount = chanelCount > 0
        ? chanelCount
        : throw new ArgumentException("ChannelCount cannot be less than 1.");
    private readonly float[] _inputPre = new float[chanelCount];
    private readonly float[] _inputPrePre = new float[chanelCount];
    private readonly float[] _outputPre = new float[chanelCount];
    private readonly float[] _outputPrePre = new float[chanelCount];
    private readonly float _ts = ts;

    public void Filter(float[] input, ref float[] output, float damp = 1.0f, float cutoffFre = 1.0f)
    {
        for (var i = 0; i < _chanelCount; i++)
        {
            var b0 = 0.0f;
            var b1 = 0.0f;
            // The only nonzero feedforward term delays the input by two samples. As 1 − a1 − a2
            // equals b2, a steady input settles to the same steady output.
            var b2 = cutoffFre * cutoffFre * _ts * _ts;
            var a1 = 2.0f - (2.0f * damp * cutoffFre * _ts);
            var a2 = (2.0f * damp * cutoffFre * _ts) - (cutoffFre * cutoffFre * _ts * _ts) - 1.0f;

            // The input and output arrays must each hold at least the channel count.
            output[i] = b0 * input[i] + b1 * _inputPre[i] + b2 * _inputPrePre[i] + a1 * _outputPre[i] + a2 * _outputPrePre[i];
            _inputPrePre[i] = _inputPre[i];
            _inputPre[i] = input[i];
            _outputPrePre[i] = _outputPre[i];
            _outputPre[i] = output[i];
        }
    }

    /// <summary>
    /// Setting every history slot to xInit avoids a start-up transient when the input begins at
    /// that value.
    /// </summary>
    public void SetInitialValues(float[] xInit)
    {
        for (var i = 0; i < _chanelCount; i++)
        {
            _inputPre[i] = xInit[i];
            _inputPrePre[i] = xInit[i];
            _outputPre[i] = xInit[i];
            _outputPrePre[i] = xInit[i];
        }
    }

    /// <summary>
    /// Zeroing makes the next output depend only on new input.
    /// </summary>
    public void Reset()
    {
        Array.Fill(_inputPre, 0.0f);
        Array.Fill(_inputPrePre, 0.0f);
        Array.Fill(_outputPre, 0.0f);
        Array.Fill(_outputPrePre, 0.0f);
    }
}
