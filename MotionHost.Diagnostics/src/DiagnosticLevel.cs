/*
 * Severity levels for diagnostic results, numbered from Info at 0 up to Error at 3.
 */
namespace MotionHost.Diagnostics;

/// <summary>诊断结论的严重程度.</summary>
public enum DiagnosticLevel
{
    Info = 0,
    Ok = 1,
    Warning = 2,
    Error = 3,
}
