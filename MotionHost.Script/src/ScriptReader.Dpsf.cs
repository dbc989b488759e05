namespace MotionHost.Script;

public static partial class ScriptReader
{
    /// <summary>
    /// The layout of a .dpsf file is written down nowhere in this code (DpsfReader is empty), so such a
    /// file is refused like any other unreadable script.
    /// </summary>
    private static Script ReadFromDpsf(string fileName)
        => throw new ApplicationException($"The .dpsf script format is not supported: {Path.GetFileName(fileName)}");
}
