namespace MotionHost.Core.Diagnostics;

/// <summary>
/// The short names of the sides of the link, drawn from the locales.
/// </summary>
public static class LinkFaultSideText
{
    /// <summary>The short name of <paramref name="side"/>, drawn from the locales.</summary>
    public static string Describe(LinkFaultSide side)
        => side switch
        {
            LinkFaultSide.Network => DiagnosticText.Get("LangResDiagSideShortNetwork", "网络侧"),
            LinkFaultSide.Host => DiagnosticText.Get("LangResDiagSideShortHost", "本机"),
            LinkFaultSide.Device => DiagnosticText.Get("LangResDiagSideShortDevice", "运动平台"),
            _ => DiagnosticText.Get("LangResDiagSideShortUnknown", "未归属"),
        };
}
