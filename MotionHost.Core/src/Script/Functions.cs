/*
 * Enumerates script functions: Pitch through Heave, six strokes, a turntable and four external IO
 * outputs. Description attributes carry the display text for every member except Unset.
 */
using System.ComponentModel;

namespace MotionHost.Core.Script
{
    public enum Functions
    {
        /// <summary>
        /// Unset comes first, so it is the default value zero and has no display text.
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
}
