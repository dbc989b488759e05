namespace MotionHost.Core.Diagnostics;

/// <summary>
/// Resolves diagnostic prose from the resource table.
///
/// An embedded <c>{r}</c> token in a resource stands for a line break and is replaced before
/// the text is returned.
/// </summary>
public static class DiagnosticText
{
    /// <summary>Resolves the text registered for <paramref name="key"/>, falling back.</summary>
    public static string Get(string key, string zh)
    {
        // A missing provider and a non-string resource both fall through to the built-in text.
        string? resolved = ResourcesProvider.GetResource?.Invoke(key) as string;

        if (resolved is null)
            return zh;

        // The token becomes "\n" only, never the platform's line ending.
        return resolved.Contains("{r}") ? resolved.Replace("{r}", "\n") : resolved;
    }

    /// <summary>Resolves and substitutes the registered text.</summary>
    public static string Format(string key, string zh, params object[] args)
    {
        // Braces in resource text other than placeholders make string.Format throw a
        // FormatException.
        return string.Format(Get(key, zh), args);
    }

}
