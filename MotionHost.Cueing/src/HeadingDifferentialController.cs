/*
 * Accumulates each call's heading change into a simulator heading clamped to ±10, then decays it
 * toward zero by washoutRate on every call.
 */
using System;

namespace MotionHost.Cueing;
public class HeadingDifferentialController
{
    private double _previousFlightHeading;
    private double _simulatorHeading;

    private const double MaxSimulatorHeading = 10.0;

    private const double MinSimulatorHeading = -10.0;

    public double UpdateSimulatorHeading(double currentFlightHeading, double washoutRate = 0.02f)
    {
        // Wrapping into ±180 makes a move from 359 to 1 count as +2 rather than −358. The previous
        // heading starts at 0, so the first call sees the whole heading.
        var headingDifference = NormalizeHeading(currentFlightHeading - _previousFlightHeading);
        _simulatorHeading += headingDifference;
        // Clamping comes before washout, so the result is within ±10 moved toward zero by one
        // step.
        _simulatorHeading = Math.Clamp(_simulatorHeading, MinSimulatorHeading, MaxSimulatorHeading);
        _simulatorHeading = Washout(_simulatorHeading, washoutRate);
        _previousFlightHeading = currentFlightHeading;
        return _simulatorHeading;
    }

    private static double NormalizeHeading(double heading)
    {
        while (heading > 180)
            heading -= 360;
        while (heading < -180)
            heading += 360;
        return heading;
    }

    /// <summary>
    /// Moves toward zero by a fixed step without crossing it: 0.01 with a rate of 0.02 becomes 0.
    /// </summary>
    private static double Washout(double heading, double washoutRate)
    {
        if (heading > 0)
        {
            heading -= washoutRate;
            if (heading < 0) heading = 0;
        }
        else if (heading < 0)
        {
            heading += washoutRate;
            if (heading > 0) heading = 0;
        }

        return heading;
    }
}
