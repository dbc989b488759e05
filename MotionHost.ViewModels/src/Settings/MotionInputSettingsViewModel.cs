/*
 * Declares the enums for input signals, input cancel actions and output signals; in each, None is
 * zero and so the default.
 */
using Prism.Events;
using MotionHost.Devices;
using Serilog;

namespace MotionHost.ViewModels.Settings;

public enum InputSignals
{
    None,
    Descend,
    JoystickSwitch,
    JoystickRun,
    JoystickDescend,
    JoystickHold,
    PlayScript,
    Neutral,
    PlayStrokeScript
}

public enum InputCancelActions
{
    None,
    Pause,
    Stop
}

public enum OutputSignals
{
    None,
    JoystickSwitch
}
