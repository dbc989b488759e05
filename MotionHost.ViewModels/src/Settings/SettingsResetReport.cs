/*
 * Collects, for the whole process, which settings files were reset or failed to load so the user
 * can be told once. Load and Note add entries; TryTake turns all entries into one localized title
 * and message and empties the list. Every access to the list locks on the list itself, so callers
 * on several threads take turns.
 */
using Serilog;

namespace MotionHost.ViewModels.Settings;

/// <summary>
/// 启动期「配置被重置了」的进程内汇报簿: 收集被重置的配置文件, 之后一次性取出给用户看。
/// </summary>
public static class SettingsResetReport
{
    private static readonly List<(string File, string? Backup)> Files = [];

    /// <summary>
    /// 跑 <see cref="JsonStorage.Load"/>, 并记下被重置或读取失败的文件。
    /// </summary>
    public static void Load(JsonStorage settings, string fileName)
    {
        try
        {
            settings.Load();
            Note(settings, fileName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load {FileName}; continuing on in-memory defaults", fileName);
            // A load that throws leaves no backup to report, so the entry carries null.
            lock (Files)
                Files.Add((fileName, null));
        }
    }

    /// <summary>
    /// 若已载入的配置被重置为默认值, 记下文件名和备份路径。
    /// </summary>
    public static void Note(JsonStorage settings, string fileName)
    {
        // Files that were only created because they were missing are not recorded, since
        // WasResetToDefaults stays false for them.
        if (settings.WasResetToDefaults)
            lock (Files)
                Files.Add((fileName, settings.CorruptFileBackup));
    }

    /// <summary>
    /// 取出并清空已记下的文件, 组成提示标题和正文; 没有记录时返回 false。
    /// </summary>
    public static bool TryTake(out string title, out string message)
    {
        (string File, string? Backup)[] snapshot;
        // Copying and clearing under one lock means each entry is handed out by exactly one
        // TryTake.
        lock (Files)
        {
            snapshot = Files.ToArray();
            Files.Clear();
        }

        if (snapshot.Length == 0)
        {
            title = message = "";
            return false;
        }

        // Example: the entry (a.json, a.json.corrupt-x) becomes two lines, the name and then an
        // indented arrow to the backup; an entry without a backup is its name alone.
        var lines = string.Join(Environment.NewLine, snapshot.Select(f =>
            f.Backup == null ? f.File : $"{f.File}{Environment.NewLine}    → {f.Backup}"));
        title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResTitleSettingsFileReset") as string ?? "配置已重置";
        var format = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMsgSettingsFileReset") as string
            ?? "以下配置文件无法读取,已重置为默认值。原文件已备份,可在排查后手工恢复:{r}{r}{files}";
        // Applies to both the resource text and the built-in fallback: {r} becomes a line break
        // and {files} the joined entry lines.
        message = format
            .Replace("{r}", Environment.NewLine)
            .Replace("{files}", lines);
        return true;
    }
}
