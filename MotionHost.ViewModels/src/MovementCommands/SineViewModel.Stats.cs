using System.Globalization;

namespace MotionHost.ViewModels.MovementCommands;

public partial class SineViewModel
{
    // Per axis, in the order of Amp: the resource names of its peak velocity and acceleration.
    private static readonly string[] StatsAxisNames = ["Roll", "Pitch", "Yaw", "Surge", "Sway", "Heave"];

    /// <summary>
    /// Fills Stats with each axis's peak velocity (2πf·A) and peak acceleration ((2πf)²·A) of the
    /// sine A·sin(2πft), in the amplitude's unit per second and per second squared.
    /// </summary>
    private void RecomputeStats()
    {
        for (int i = 0; i < Stats.Count; i++)
        {
            double omega = 2 * Math.PI * Freq[i];
            double velocity = omega * Math.Abs(Amp[i]);
            double acceleration = omega * velocity;
            Stats[i] = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.##}  {2} {3:0.##}",
                L($"LangRes{StatsAxisNames[i]}Velocity"), velocity, L($"LangRes{StatsAxisNames[i]}Accelerated"), acceleration);
        }
    }
}
