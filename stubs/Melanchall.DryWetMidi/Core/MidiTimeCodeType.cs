// Stands in for the Melanchall.DryWetMidi package here; it is not that package. Written from how MotionHost calls it.
namespace Melanchall.DryWetMidi.Core;

/// <summary>MIDI time code frame rate (values are the rate bits of an MTC message).</summary>
public enum MidiTimeCodeType
{
    TwentyFour = 0,
    TwentyFive = 1,
    ThirtyDrop = 2,
    Thirty = 3,
}
