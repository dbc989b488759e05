/*
 * Rate-limits angle samples so each output moves at most threshold times ts from the previous
 * output, which is kept per channel between calls. Only channels 0 and 1 are processed.
 */
using System;

namespace MotionHost.Cueing;

public class AngleVelocityLimiter
{
    private readonly double _ts;
    private readonly double[] _outputPre = new double[3];

    public AngleVelocityLimiter(double ts)
    {
        _ts = ts;
    }
    
    public  void LimitAngleVelocity(double[] input, double[] output, double threshold = 30.0)
    {
        for (var i = 0; i < 2; i++)
        {
            // Velocity is measured against the last limited output, not the last input. For
            // example, with ts 0.01, threshold 30, a previous output of 0 and an input of 1,
            // velocity is 100, so the output becomes 0.3.
            var velocity = (input[i] - _outputPre[i]) / _ts;
            
            if (velocity > threshold)
            {
                output[i] = _outputPre[i] + threshold * _ts;
            }
            else if (velocity < -threshold)
            {
                output[i] = _outputPre[i] - threshold * _ts;
            }
            else
            {
                output[i] = input[i];
            }

            _outputPre[i] = output[i];
        }
    }

    /// <summary>
    /// Zeroing the history makes the next call ramp from 0.
    /// </summary>
    public void Reset()
    {
        Array.Fill(_outputPre, 0.0);
    }
}
