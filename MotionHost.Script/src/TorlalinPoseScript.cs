/*
 * Groups a motion mode, total duration and the curve tracks.
 */
namespace MotionHost.Script;

public class TorlalinPoseScript
{
    public MotionModes MotionMode { get; set; }
    public TimeSpan TimeLength { get; set; }

    public List<TorlalinDataTrack> CurvesData { get; set; } = [];
}
