/*
 * Holds one simulator sample: capture time, attitude and angular rates in degrees, and body
 * accelerations in metres per second squared.
 */
namespace MotionHost.MFS;

public struct ReceivedGameData
{
    public DateTime DataTime { get; set; }

    public float Pitch { get; set; }

    public float Roll { get; set; }

    public float Yaw { get; set; }

    public float PitchRate { get; set; }

    public float RollRate { get; set; }

    public float YawRate { get; set; }

    public float AccSway { get; set; }

    public float AccSurge { get; set; }

    public float AccHeave { get; set; }
}
