/*
 * Translates between Functions values and their display names. FromString matches exactly and
 * case-sensitively; it takes stroke names with or without the space but External IO names only
 * with spaces. ToString always writes the spaced forms, so each of its outputs is accepted again
 * by FromString.
 */
using System;

namespace MotionHost.Core.Script;

public static class FunctionsExt {

    public static Functions FromString(string str) {
        // Any other text, such as "ExternalIOY1" or "pitch", throws ArgumentOutOfRangeException
        // carrying the rejected input.
        return str switch {
            "Unset" => Functions.Unset,
            "Pitch" => Functions.Pitch,
            "Roll" => Functions.Roll,
            "Yaw" => Functions.Yaw,
            "Sway" => Functions.Sway,
            "Surge" => Functions.Surge,
            "Heave" => Functions.Heave,
            // 行程列名兼容 "Stroke1" 与 "Stroke 1" 两种写法
            "Stroke1" or "Stroke 1" => Functions.Stroke1,
            "Stroke2" or "Stroke 2" => Functions.Stroke2,
            "Stroke3" or "Stroke 3" => Functions.Stroke3,
            "Stroke4" or "Stroke 4" => Functions.Stroke4,
            "Stroke5" or "Stroke 5" => Functions.Stroke5,
            "Stroke6" or "Stroke 6" => Functions.Stroke6,
            "Turntable" => Functions.Turntable,
            "External IO Y1" => Functions.ExternalIOY1,
            "External IO Y2" => Functions.ExternalIOY2,
            "External IO Y3" => Functions.ExternalIOY3,
            "External IO Y4" => Functions.ExternalIOY4,
            _=> throw new ArgumentOutOfRangeException(nameof(str), str, null),
        };
    }

    /// <summary>
    /// Static helper, called as FunctionsExt.ToString(value) rather than on the enum; values not
    /// listed throw.
    /// </summary>
    public static string ToString(Functions function) {
        return function switch {
            Functions.Unset => "Unset",
            Functions.Pitch => "Pitch",
            Functions.Roll => "Roll",
            Functions.Yaw => "Yaw",
            Functions.Sway => "Sway",
            Functions.Surge => "Surge",
            Functions.Heave => "Heave",
            Functions.Stroke1 => "Stroke 1",
            Functions.Stroke2 => "Stroke 2",
            Functions.Stroke3 => "Stroke 3",
            Functions.Stroke4 => "Stroke 4",
            Functions.Stroke5 => "Stroke 5",
            Functions.Stroke6 => "Stroke 6",
            Functions.Turntable => "Turntable",
            Functions.ExternalIOY1 => "External IO Y1",
            Functions.ExternalIOY2 => "External IO Y2",
            Functions.ExternalIOY3 => "External IO Y3",
            Functions.ExternalIOY4 => "External IO Y4",
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
}
