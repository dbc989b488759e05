namespace StewartCalc.Core;

/// <summary>
/// A 6-DOF workspace envelope — six signed (negative, positive) pairs, one per DOF, stating
/// how far the platform can travel / rotate. Held as plain numbers rather than parsed units so this
/// stays UI-framework and unit-system agnostic.
/// </summary>
/// <param name="SurgeNeg">Negative surge travel (m).</param>
/// <param name="SurgePos">Positive surge travel (m).</param>
/// <param name="SwayNeg">Negative sway travel (m).</param>
/// <param name="SwayPos">Positive sway travel (m).</param>
/// <param name="HeaveNeg">Negative heave travel (m).</param>
/// <param name="HeavePos">Positive heave travel (m).</param>
/// <param name="RollNeg">Negative roll (rad).</param>
/// <param name="RollPos">Positive roll (rad).</param>
/// <param name="PitchNeg">Negative pitch (rad).</param>
/// <param name="PitchPos">Positive pitch (rad).</param>
/// <param name="YawNeg">Negative yaw (rad).</param>
/// <param name="YawPos">Positive yaw (rad).</param>
public record DofLimits(
    double SurgeNeg, double SurgePos,
    double SwayNeg, double SwayPos,
    double HeaveNeg, double HeavePos,
    double RollNeg, double RollPos,
    double PitchNeg, double PitchPos,
    double YawNeg, double YawPos);
