/*
 * Holds one named curve of a script: its target Functions value, edit mode and list of points.
 */
namespace MotionHost.Script;

public class TorlalinDataTrack
{
    public int Index { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }

    public Functions Function { get; set; }
    public EditModes EditMode { get; set; }

    public List<TorlalinDataTrackPoint> Points { get; set; } = [];
}
