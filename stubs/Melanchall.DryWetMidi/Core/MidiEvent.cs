// Stands in for the Melanchall.DryWetMidi package here; it is not that package. Written from how MotionHost calls it.
namespace Melanchall.DryWetMidi.Core;

public enum MidiEventType
{
    /// <summary>An MTC message.</summary>
    TimeCode,
}

/// <summary>A MIDI message an input device received.</summary>
public sealed class MidiEvent
{
    internal MidiEvent(MidiEventType eventType) => EventType = eventType;

    public MidiEventType EventType { get; }
}
