/*
 * Declares two sequence orders; Loop, valued zero, is the default.
 */
using MotionHost.ViewModels.Platform;

namespace MotionHost.ViewModels.MovementCommands;

public enum SequenceOrder
{
    Loop,

    PingPong
}
