/*
 * Collects, in one shared static list, the settings files that were reset to defaults while
 * loading, and later turns them into a single title and message for the user. Load and Note add
 * entries. TryTake removes all of them at once, so each recorded reset is reported one time only.
 * Every access to the list takes its lock, so loads on several threads can add entries while
 * another thread takes them.
 */
namespace MotionHost.AppServices.Settings;

using System.Collections.Generic;
using System.Linq;

using MotionHost.AppServices.CrossPlatform;

using Serilog;

/// <summary>
/// 设置文件被重置为默认值后,先登记下来,稍后向用户展示一次恢复提示。
/// </summary>
public static class SettingsResetReport
{
    private static readonly List<(string FileName, string? Backup)> Files = [];

    /// <summary>加载设置并登记结果:<see cref="JsonStorage.Load"/> + <see cref="Note"/>。</summary>
    public static void Load(JsonStorage settings, string fileName)
    {
        try
        {
            settings.Load();
            Note(settings, fileName);
        }
        catch (Exception ex)
        {
            // Load never throws today; guards future regressions the same way as CreateLoaded.
            Log.Error(ex, "Failed to load {FileName}; continuing on in-memory defaults", fileName);
            // A load that throws is recorded with a null backup, so it is listed the same way as a
            // reset whose file could not be moved aside.
            lock (Files) Files.Add((fileName, null));
        }
    }

    /// <summary>加载之后登记"重置了"这条事实。</summary>
    public static void Note(JsonStorage settings, string fileName)
    {
        // Only resets are recorded; a clean load adds nothing. CorruptFileBackup can be null here
        // when the corrupt file could not be moved.
        if (settings.WasResetToDefaults)
            lock (Files) Files.Add((fileName, settings.CorruptFileBackup));
    }

    /// <summary>取走并清空,按设置文件逐一列出。</summary>
    public static bool TryTake(out string title, out string message)
    {
        (string FileName, string? Backup)[] taken;
        // Copying and clearing happen under one lock, so an entry added meanwhile waits for the
        // next call instead of being dropped.
        lock (Files)
        {
            taken = Files.ToArray();
            Files.Clear();
        }

        if (taken.Length == 0)
        {
            title = message = "";
            return false;
        }

        // Each file gives one line, or two when it has a backup. For example, A.json backed up as
        // B becomes "A.json", a newline, then "    → B".
        var lines = string.Join(Environment.NewLine,
                                taken.Select(file =>
                                                 file.Backup is null
                                                     ? file.FileName
                                                     : $"{file.FileName}{Environment.NewLine}    → {file.Backup}"));

        title = CurrentPlatform.GetResource?.Invoke("LangResTitleSettingsFileReset") as string
                ?? "配置已重置";
        var template = CurrentPlatform.GetResource?.Invoke("LangResMsgSettingsFileReset") as string
                       ?? "以下配置文件无法读取,已重置为默认值。原文件已备份,可在排查后手工恢复:{r}{r}{files}";
        // In both the resource template and the built-in fallback, {r} becomes a newline and
        // {files} becomes the list.
        message = template.Replace("{r}", Environment.NewLine).Replace("{files}", lines);
        return true;
    }
}
