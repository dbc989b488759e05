/*
 * Seat health states; Unknown is zero, so an unset or default value reads as Unknown.
 */
namespace MotionHost.Modules.CinemaSeat.ViewModels;

public enum SeatState
{
    Unknown = 0,
    Normal = 1,
    Abnormal = 2
}
