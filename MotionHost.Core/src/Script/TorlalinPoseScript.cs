/*
 * Root of a pose script: its motion mode, total time length and curve tracks.
 */
namespace MotionHost.Core.Script;

public class TorlalinPoseScript {
    /// <summary>
    /// 运动模式保存了角度还是位置的曲线。
    /// </summary>
    public MotionModes MotionMode { get; set; }

    public TimeSpan TimeLength { get; set; }

    public List<TorlalinDataTrack> CurvesData { get; set; } = [];
}
