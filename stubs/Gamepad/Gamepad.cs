// Stands in for the XInput gamepad wrapper (namespace Gamepad) here; it is not that library. Written from how MotionHost calls it.
using static Gamepad.Constants;

namespace Gamepad;

/// <summary>
/// The pad at an XInput index. Each poll reads the pad into CurrentState and raises the events for
/// what changed since the last poll. The pad itself is <see cref="IsPluggedIn"/> and
/// <see cref="Input"/>, which a test sets (there is no XInput here).
/// </summary>
public class Gamepad
{
    readonly object _gate = new();
    readonly object _pollGate = new();
    Timer? _timer;

    /// <summary>There is one stand-in pad per instance, whatever the index.</summary>
    public Gamepad(int index)
    {
    }

    /// <summary>Stand-in only: whether a pad is plugged in at this index.</summary>
    public bool IsPluggedIn { get; set; }

    /// <summary>Stand-in only: what the pad reports now (buttons held, triggers, sticks).</summary>
    public GamepadData Input { get; set; }

    public bool IsConnected { get; private set; }

    public GamepadState CurrentState { get; } = new();

    public event EventHandler<GamepadButtonEventArgs>? ButtonDown;

    public event EventHandler<GamepadButtonEventArgs>? ButtonUp;

    public event EventHandler<GamepadTriggerValueChangedEventArgs>? TriggerStatusChanged;

    public event EventHandler<ThumbStickPositionChangedEventArgs>? ThumbStickPositionChanged;

    public event EventHandler? Connected;

    public event EventHandler? Disconnected;

    /// <summary>Polls every <paramref name="milliseconds"/> on a timer thread until Stop.</summary>
    public void Start(int milliseconds)
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = new Timer(_ => PollGamepadState(), null, 0, milliseconds);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Reads the pad. Connected or Disconnected is raised when that changes; while connected, a
    /// ButtonDown or ButtonUp per button that changed, then TriggerStatusChanged and
    /// ThumbStickPositionChanged for each trigger and stick that moved. An unplugged pad reads as
    /// all released.
    /// </summary>
    public void PollGamepadState()
    {
        // Polls from the timer and from callers are serialized, so events come in order.
        lock (_pollGate)
        {
            var connected = IsPluggedIn;
            var before = CurrentState.Data;
            var now = connected ? Input : default;
            CurrentState.Data = now;
            var wasConnected = IsConnected;
            IsConnected = connected;
            if (connected && !wasConnected) Connected?.Invoke(this, EventArgs.Empty);
            if (!connected && wasConnected) Disconnected?.Invoke(this, EventArgs.Empty);

            foreach (var button in Enum.GetValues<ButtonFlags>())
            {
                if (button == ButtonFlags.Zero) continue;
                bool was = before.Buttons.HasFlag(button), isDown = now.Buttons.HasFlag(button);
                if (isDown && !was) ButtonDown?.Invoke(this, new GamepadButtonEventArgs(button));
                if (was && !isDown) ButtonUp?.Invoke(this, new GamepadButtonEventArgs(button));
            }
            if (now.LeftTriggerPressure != before.LeftTriggerPressure)
                TriggerStatusChanged?.Invoke(this, new GamepadTriggerValueChangedEventArgs(1, now.LeftTriggerPressure));
            if (now.RightTriggerPressure != before.RightTriggerPressure)
                TriggerStatusChanged?.Invoke(this, new GamepadTriggerValueChangedEventArgs(2, now.RightTriggerPressure));
            if (now.LeftThumbStickPosition != before.LeftThumbStickPosition)
                ThumbStickPositionChanged?.Invoke(this, new ThumbStickPositionChangedEventArgs(1, now.LeftThumbStickPosition));
            if (now.RightThumbStickPosition != before.RightThumbStickPosition)
                ThumbStickPositionChanged?.Invoke(this, new ThumbStickPositionChangedEventArgs(2, now.RightThumbStickPosition));
        }
    }
}
