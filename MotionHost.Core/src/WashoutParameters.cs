namespace MotionHost.Core;

/// <summary>
/// 洗出参数: 字段名即设备 Washout.json 的键 (按名字反序列化), <see cref="MotionBase.ApplyWashoutAsync"/>
/// 把它们装进 <see cref="DataStruct.ApplyWashoutCommand"/> 实时下发.
/// </summary>
public class WashoutParameters
{
    // Acceleration channel gains along x, y, z (surge, sway, heave).
    public float kp_acc_x;
    public float kp_acc_y;
    public float kp_acc_z;
    // High-pass and low-pass filters of the acceleration input.
    public float hp_damp_acc;
    public float hp_cutoff_acc;
    public float lp_damp_acc;
    public float lp_cutoff_acc;
    // Tilt coordination gain; the packet carries it for pitch and for roll.
    public float kp_tilt;
    public float angVel_max;
    // High-pass filter of the angular velocity input.
    public float hp_damp_angVel;
    public float hp_cutoff_angVel;
    // Angular velocity channel gains about x, y, z (roll, pitch, yaw).
    public float kp_ang_x;
    public float kp_ang_y;
    public float kp_ang_z;
}
