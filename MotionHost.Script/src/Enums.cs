/*
 * Enumerations for script reading. Functions names what a CSV column holds, and MotionModes says
 * whether a script's six values are pose axes or stroke percentages. Description attributes carry
 * the display text.
 */
using System.ComponentModel;

namespace MotionHost.Script;

public enum Functions
{
    /// <summary>
    /// Unset is the zero value, so it is the default for an unassigned Functions.
    /// </summary>
    Unset,
    [Description("Pitch")]
    Pitch,
    [Description("Roll")]
    Roll,
    [Description("Yaw")]
    Yaw,
    [Description("Sway")]
    Sway,
    [Description("Surge")]
    Surge,
    [Description("Heave")]
    Heave,
    [Description("Stroke 1")]
    Stroke1,
    [Description("Stroke 2")]
    Stroke2,
    [Description("Stroke 3")]
    Stroke3,
    [Description("Stroke 4")]
    Stroke4,
    [Description("Stroke 5")]
    Stroke5,
    [Description("Stroke 6")]
    Stroke6,
    [Description("Turntable")]
    Turntable,
    [Description("External IO Y1")]
    ExternalIOY1,
    [Description("External IO Y2")]
    ExternalIOY2,
    [Description("External IO Y3")]
    ExternalIOY3,
    [Description("External IO Y4")]
    ExternalIOY4,
}

public enum EditModes
{
    Direct,
    ControlPoints,
}

public enum MotionModes
{
    Pose,
    [Description("Stroke Percent")]
    StrokePercent,
}
