// Stands in for the XInput gamepad wrapper (namespace Gamepad) here; it is not that library. Written from how MotionHost calls it.
using static Gamepad.Constants;

namespace Gamepad;

/// <summary>Stick deflection, -32768 to 32767 on each axis.</summary>
public record struct ThumbStickPosition(short X, short Y);

/// <summary>What the pad reports: buttons, trigger pressures (0-255) and stick positions.</summary>
public record struct GamepadData
{
    public ButtonFlags Buttons { get; set; }

    public byte LeftTriggerPressure { get; set; }

    public byte RightTriggerPressure { get; set; }

    public ThumbStickPosition LeftThumbStickPosition { get; set; }

    public ThumbStickPosition RightThumbStickPosition { get; set; }

    public readonly bool IsDPadUpPressed => Buttons.HasFlag(ButtonFlags.DPadUp);

    public readonly bool IsDPadDownPressed => Buttons.HasFlag(ButtonFlags.DPadDown);
}

/// <summary>The state read by the last poll.</summary>
public sealed class GamepadState
{
    public GamepadData Data { get; internal set; }
}

public sealed class GamepadButtonEventArgs(ButtonFlags button) : EventArgs
{
    public ButtonFlags Button { get; } = button;
}

/// <summary>TriggerIndex 1 is the left trigger, 2 the right one.</summary>
public sealed class GamepadTriggerValueChangedEventArgs(int triggerIndex, byte value) : EventArgs
{
    public int TriggerIndex { get; } = triggerIndex;

    public byte Value { get; } = value;
}

/// <summary>TriggerIndex 1 is the left stick, 2 the right one.</summary>
public sealed class ThumbStickPositionChangedEventArgs(int triggerIndex, ThumbStickPosition pos) : EventArgs
{
    public int TriggerIndex { get; } = triggerIndex;

    public ThumbStickPosition Pos { get; } = pos;
}
