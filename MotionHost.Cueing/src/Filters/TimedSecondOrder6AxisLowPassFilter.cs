using System;

namespace MotionHost.Cueing.Filters;

public class TimedSecondOrder6AxisLowPassFilter
{
    private readonly double _cutoffToNatural;
    public const double MaxSubStep = 0.001; // 1 ms
    public const double CriticalDamping = 1; // i.e. not "under-damped"
    public const double ButterworthDamping = 0.7071067811865476; // 0.707, max cutoff without resonance is that of crit. damping
    
    private double _lastW = double.PositiveInfinity;
    private readonly double[] _y = new double[6];
    private readonly double[] _v = new double[6];

    public TimedSecondOrder6AxisLowPassFilter(double damping = CriticalDamping)
    {
        if (damping <= 0)
            throw new ArgumentOutOfRangeException(nameof(damping));

        Damping = damping;
        double zetaSq = damping * damping;
        // Converts a -3 dB cutoff to a natural frequency for this damping. At damping 1 the ratio
        // is sqrt(-1 + √2), about 0.644, so omega is about 2πfc/0.644.
        _cutoffToNatural = Math.Sqrt(1 - (2 * zetaSq) + Math.Sqrt((4 * zetaSq * zetaSq) - (4 * zetaSq) + 2));
    }

    public double Damping { get; }
    
    // dt is seconds since previous call
    // writes LPF output to y0
    public void Apply(float[] x0, ref float[] y0, double fc, double dt)
    {
        var omega = 2.0 * Math.PI * fc / _cutoffToNatural;
        
        // If the cutoff frequency has reduced, scale the velocity to match it - otherwise we
        // could get 'negative jerk' when the transition occurs, causing oscillation
        if (omega < _lastW)
        {
            for (var i = 0; i < 6; i++)
                _v[i] *= omega / _lastW;
        }

        _lastW = omega;
        
        // Sub-steps keep each Euler step at 1 ms or less. For example, dt 0.0025 gives 3 steps of
        // about 0.00083 s. A dt of zero still runs one step, with zero change.
        var subSteps = Math.Max(1, (int)Math.Ceiling(dt / MaxSubStep));
        var delta = dt / subSteps;
        
        for (var i = 0; i < 6; i++)
        {
            for (var step = 0; step < subSteps; step++)
            {
                var acc = omega * omega * (x0[i] - _y[i]) - 2.0 * Damping * omega * _v[i];

                // Velocity is updated before position (semi-implicit Euler), which keeps the
                // integration stable at these step sizes.
                _v[i] += acc * delta;
                _y[i] += _v[i] * delta;
            }
            
            y0[i] = (float)_y[i];
        }
    }

    public void SetInitialValues(float[] xInit)
    {
        for (var i = 0; i < 6; i++)
        {
            _y[i] = xInit[i];
            _v[i] = 0;
        }
    }

    public void Clear()
    {
        Array.Clear(_y, 0, _y.Length);
        Array.Clear(_v, 0, _v.Length);
    }
}
