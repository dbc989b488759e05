/*
 * Configures one input slot: its on flag, the signal it reacts to, the scripts it may run, its
 * cancel action and its slot number. The two catalogs list the selectable signals and cancel
 * actions in a fixed order, each starting with None.
 */
using MotionHost.ViewModels.Tools.Signal;

namespace MotionHost.ViewModels.Settings;

public class InputSetting
{
    public bool IsOn { get; set; }
    public InputSignals Signal { get; set; }

    public string? ScriptFileName { get; set; }

    public string? StrokeScriptFileName { get; set; }
    public InputCancelActions CancelAction { get; set; }

    /// <summary>
    /// Assigned by the owning settings object; ExternalIOSettings sets 0 to 3.
    /// </summary>
    public int Index { get; set; }
}

public static class InputSignalCatalog
{
    public static readonly InputSignals[] All =
    [
        InputSignals.None,
        InputSignals.Descend,
        InputSignals.Neutral,
        InputSignals.JoystickSwitch,
        InputSignals.JoystickRun,
        InputSignals.JoystickDescend,
        InputSignals.JoystickHold,
        InputSignals.PlayScript,
        InputSignals.PlayStrokeScript,
    ];
}

public static class InputCancelActionCatalog
{
    public static readonly InputCancelActions[] All =
    [
        InputCancelActions.None,
        InputCancelActions.Pause,
        InputCancelActions.Stop
    ];
}
