/*
 * Holds one motion sample: orientation, angular rates, sway, surge and heave velocities and
 * accelerations, the packet time and a race-active flag, passed as one value.
 */
namespace MotionHost.Modules.GameData.ViewModels;

public struct DataToHost
{
    public float Pitch;
    public float Roll;
    public float Yaw;
    public float PitchRate;
    public float RollRate;
    public float YawRate;
    public float VelocitySway;
    public float VelocitySurge;
    public float VelocityHeave;
    public float AccSway;
    public float AccSurge;
    public float AccHeave;
    public float Time;
    public bool IsRaceOn { get; set; }
}
