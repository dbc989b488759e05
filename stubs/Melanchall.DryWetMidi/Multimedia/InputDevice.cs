// Stands in for the Melanchall.DryWetMidi package here; it is not that package. Written from how MotionHost calls it.
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

/// <summary>
/// A MIDI input device. The devices present are the ones a test plugged in with <see cref="Add"/>;
/// there is one instance per device, so GetByName and GetAll hand out the same object, and Dispose
/// only stops listening. <see cref="SendTimeCode"/> plays the MIDI source: the device raises its
/// events as it does on receiving timecode.
/// </summary>
public sealed class InputDevice : IDisposable
{
    static readonly List<InputDevice> Devices = [];

    InputDevice(string name) => Name = name;

    public string Name { get; }

    public bool IsEnabled { get; set; } = true;

    public bool RaiseMidiTimeCodeReceived { get; set; }

    public bool IsListeningForEvents { get; private set; }

    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;

    public event EventHandler<MidiTimeCodeReceivedEventArgs>? MidiTimeCodeReceived;

    public event EventHandler<ErrorOccurredEventArgs>? ErrorOccurred;

    public static InputDevice GetByName(string name)
    {
        lock (Devices)
        {
            return Devices.FirstOrDefault(d => d.Name == name) ?? throw new ArgumentException($"There is no MIDI input device named '{name}'.", nameof(name));
        }
    }

    public static ICollection<InputDevice> GetAll()
    {
        lock (Devices) return Devices.ToArray();
    }

    /// <summary>Stand-in only: plugs in a device with this name (or returns the one already there).</summary>
    public static InputDevice Add(string name)
    {
        lock (Devices)
        {
            var device = Devices.FirstOrDefault(d => d.Name == name);
            if (device == null)
            {
                Devices.Add(device = new InputDevice(name));
            }
            return device;
        }
    }

    /// <summary>Stand-in only: unplugs the device with this name; it stops listening.</summary>
    public static bool Remove(string name)
    {
        lock (Devices)
        {
            var device = Devices.FirstOrDefault(d => d.Name == name);
            device?.Dispose();
            return device != null && Devices.Remove(device);
        }
    }

    public void StartEventsListening() => IsListeningForEvents = true;

    /// <summary>
    /// Stand-in only: the source sends one timecode. While the device listens and is enabled it
    /// raises EventReceived for the MTC message and, with RaiseMidiTimeCodeReceived, then
    /// MidiTimeCodeReceived, on the calling thread.
    /// </summary>
    public void SendTimeCode(int hours, int minutes, int seconds, int frames, MidiTimeCodeType format)
    {
        if (!IsListeningForEvents || !IsEnabled)
        {
            return;
        }
        EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(new MidiEvent(MidiEventType.TimeCode)));
        if (RaiseMidiTimeCodeReceived)
        {
            MidiTimeCodeReceived?.Invoke(this, new MidiTimeCodeReceivedEventArgs(hours, minutes, seconds, frames, format));
        }
    }

    public void Dispose() => IsListeningForEvents = false;
}
