/*
 * Builds the script folder paths under the user's Documents folder: separate Pose and
 * StrokePercent folders, plus the older single folder that only the migration reads. Paths are
 * recomputed on each access.
 */
using System.IO;

namespace MotionHost.ViewModels;

public static class ScriptDirectories
{
    private static string Documents =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public static string Pose => Path.Combine(Documents, "ZalroVex", "Scripts", "Pose");

    public static string StrokePercent => Path.Combine(Documents, "ZalroVex", "Scripts", "StrokePercent");

    /// <summary>
    /// 仅用于迁移期间读取旧目录；正常路径解析不得使用。
    /// </summary>
    public static string Legacy => Path.Combine(Documents, "Motion");
}
