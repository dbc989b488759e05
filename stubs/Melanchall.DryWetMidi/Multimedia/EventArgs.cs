// Stands in for the Melanchall.DryWetMidi package here; it is not that package. Written from how MotionHost calls it.
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class MidiTimeCodeReceivedEventArgs(int hours, int minutes, int seconds, int frames, MidiTimeCodeType format) : EventArgs
{
    public int Hours { get; } = hours;

    public int Minutes { get; } = minutes;

    public int Seconds { get; } = seconds;

    public int Frames { get; } = frames;

    public MidiTimeCodeType Format { get; } = format;
}

public sealed class ErrorOccurredEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
