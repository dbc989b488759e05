/*
 * Motion mode choice: Pose, or StrokePercent displayed as Stroke Percent.
 */
using System.ComponentModel;

namespace MotionHost.Core.Script
{
    public enum MotionModes
    {   
        Pose,
        [Description("Stroke Percent")]
        StrokePercent,
    }
}
