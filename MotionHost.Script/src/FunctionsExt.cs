/*
 * Converts between Functions values and display names. FromString accepts the exact member name
 * for the listed members and also a spaced form such as "Stroke 1" for the strokes. The
 * ExternalIOY members are accepted only in spaced form, such as "External IO Y1". ToString emits
 * the spaced form for strokes and external IO, so its output parses back through FromString.
 * Matching here is exact and case-sensitive, unlike the header parsing in CsvReader, which ignores
 * case and removes spaces.
 */
namespace MotionHost.Script;

public static class FunctionsExt
{
    public static Functions FromString(string str)
    {
        // Any other text, such as "pitch" or "ExternalIOY1", throws ArgumentOutOfRangeException.
        return str switch
        {
            nameof(Functions.Unset) => Functions.Unset,
            nameof(Functions.Pitch) => Functions.Pitch,
            nameof(Functions.Roll) => Functions.Roll,
            nameof(Functions.Yaw) => Functions.Yaw,
            nameof(Functions.Sway) => Functions.Sway,
            nameof(Functions.Surge) => Functions.Surge,
            nameof(Functions.Heave) => Functions.Heave,
            nameof(Functions.Stroke1) or "Stroke 1" => Functions.Stroke1,
            nameof(Functions.Stroke2) or "Stroke 2" => Functions.Stroke2,
            nameof(Functions.Stroke3) or "Stroke 3" => Functions.Stroke3,
            nameof(Functions.Stroke4) or "Stroke 4" => Functions.Stroke4,
            nameof(Functions.Stroke5) or "Stroke 5" => Functions.Stroke5,
            nameof(Functions.Stroke6) or "Stroke 6" => Functions.Stroke6,
            nameof(Functions.Turntable) => Functions.Turntable,
            "External IO Y1" => Functions.ExternalIOY1,
            "External IO Y2" => Functions.ExternalIOY2,
            "External IO Y3" => Functions.ExternalIOY3,
            "External IO Y4" => Functions.ExternalIOY4,
            _ => throw new ArgumentOutOfRangeException(nameof(str), str, null)
        };
    }

    public static string ToString(Functions function)
    {
        // A value that matches no case, such as an integer cast to Functions, throws
        // ArgumentOutOfRangeException.
        return function switch
        {
            Functions.Unset => nameof(Functions.Unset),
            Functions.Pitch => nameof(Functions.Pitch),
            Functions.Roll => nameof(Functions.Roll),
            Functions.Yaw => nameof(Functions.Yaw),
            Functions.Sway => nameof(Functions.Sway),
            Functions.Surge => nameof(Functions.Surge),
            Functions.Heave => nameof(Functions.Heave),
            Functions.Stroke1 => "Stroke 1",
            Functions.Stroke2 => "Stroke 2",
            Functions.Stroke3 => "Stroke 3",
            Functions.Stroke4 => "Stroke 4",
            Functions.Stroke5 => "Stroke 5",
            Functions.Stroke6 => "Stroke 6",
            Functions.Turntable => nameof(Functions.Turntable),
            Functions.ExternalIOY1 => "External IO Y1",
            Functions.ExternalIOY2 => "External IO Y2",
            Functions.ExternalIOY3 => "External IO Y3",
            Functions.ExternalIOY4 => "External IO Y4",
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
