namespace StewartCalc.Core;

/// <summary>
/// A Douglas-scale-coded sea state. Name-only entries carry <see cref="Hs"/>/<see cref="Tp"/>
/// as zero.
/// </summary>
/// <param name="Code">Internal dropdown code.</param>
/// <param name="Name">User-facing label.</param>
/// <param name="Hs">Significant wave height (m). Zero for name-only entries.</param>
/// <param name="Tp">Peak spectral wave period (s). Zero for name-only entries.</param>
public record SeaState(int Code, string Name, double Hs, double Tp)
{
    /// <summary>Display form: "Name" for name-only entries, "Name  (Hs≈…m, Tp≈…s)" otherwise.</summary>
    public override string ToString() =>
        Hs <= 0 ? Name : $"{Name}  (Hs≈{Hs:0.##}m, Tp≈{Tp:0.#}s)";
}

/// <summary>The six per-DOF peak amplitudes a sea state models before <see cref="WaveScale"/>.</summary>
/// <param name="Surge">Surge peak (m).</param>
/// <param name="Sway">Sway peak (m).</param>
/// <param name="Heave">Heave peak (m).</param>
/// <param name="Roll">Roll peak (rad).</param>
/// <param name="Pitch">Pitch peak (rad).</param>
/// <param name="Yaw">Yaw peak (rad).</param>
public record WavePeaks(double Surge, double Sway, double Heave, double Roll, double Pitch, double Yaw);

/// <summary>The two global scale multipliers applied on top of <see cref="WavePeaks"/>.</summary>
/// <param name="Displacement">Displacement multiplier.</param>
/// <param name="Angle">Angle multiplier.</param>
public record WaveScale(double Displacement, double Angle);
