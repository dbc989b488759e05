/*
 * Moves scripts from the old single Documents folder into per-mode folders once and rewrites
 * settings that point at the moved files. Run checks and then sets MainSettings.ScriptsMigrated.
 * Migrate moves the files and returns a map from old to new paths, and RemapScriptFileNames
 * applies that map to input settings.
 */
using System.IO;
using MotionHost.ViewModels.Settings;
using MotionHost.Script;
using Serilog;

namespace MotionHost.ViewModels;

public static class ScriptDirectoryMigration
{
    /// <summary>
    /// 应用启动时一次性执行：将旧 Documents\Motion 中的脚本按模式归类到新位置，
    /// 并改写所有持有脚本文件名的设置。<see cref="MainSettings.ScriptsMigrated"/> 为真时直接返回。
    /// </summary>
    public static void Run()
    {
        var main = MainSettings.Default;
        if (main.ScriptsMigrated)
        {
            return;
        }

        try
        {
            var moved = Migrate(ScriptDirectories.Legacy, ScriptDirectories.Pose, ScriptDirectories.StrokePercent);

            // Both settings sources are remapped with the same map, and each one is saved only if
            // its own remap changed an entry.
            if (RemapScriptFileNames(IOSettings.Default.EnumerableInputs(), moved))
            {
                IOSettings.Default.Save();
            }

            if (RemapScriptFileNames(ExternalIOSettings.Default.EnumerableX(), moved))
            {
                ExternalIOSettings.Default.Save();
            }

            // 录制目录若指向旧目录，脚本同样会被搬走，这个设置必须改掉，否则会回填一个空目录
            if (!string.IsNullOrWhiteSpace(main.RecordingDirectory) &&
                PathEquals(main.RecordingDirectory, ScriptDirectories.Legacy))
            {
                main.RecordingDirectory = string.Empty;
            }
        }
        catch (Exception e)
        {
            // 即使某个子步骤失败，也要设置 ScriptsMigrated = true 并保存主设置，
            // 否则下次启动会重复尝试迁移，导致用户永久停留在"脚本消失"状态。
            Log.Error(e, "[ScriptMigration] 脚本目录迁移失败");
        }

        // 无论迁移成功与否都标记完成，防止每次启动都回退循环。
        main.ScriptsMigrated = true;
        main.Save();
    }

    /// <summary>
    /// 把 <paramref name="legacyDir"/> 下的脚本按模式移入文件夹，返回 旧完整路径 → 新完整路径 的映射。
    /// 同名文件自动追加序号，保证不会静默覆盖。
    /// </summary>
    public static Dictionary<string, string> Migrate(string legacyDir, string poseDir, string strokePercentDir)
    {
        // Keys compare case-insensitively; a missing old folder yields an empty map, so nothing is
        // remapped.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(legacyDir))
        {
            return map;
        }

        // Only top-level .csv and .dpsf files are considered; subfolders and other files stay
        // where they are.
        var files = new DirectoryInfo(legacyDir).EnumerateFiles()
            .Where(v => string.Equals(v.Extension, ".csv", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(v.Extension, ".dpsf", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var file in files)
        {
            try
            {
                // The script is parsed to learn its mode: StrokePercent scripts go to
                // strokePercentDir and every other mode to poseDir. A file that fails to parse or
                // move stays in place and is absent from the map.
                var script = ScriptReader.Read(file.FullName);
                var targetDir = script.MotionMode == MotionModes.StrokePercent ? strokePercentDir : poseDir;
                Directory.CreateDirectory(targetDir);

                var targetPath = MakeUniqueFileName(targetDir, file.Name);
                File.Move(file.FullName, targetPath);
                map[file.FullName] = targetPath;
                Log.Information("[ScriptMigration] {Src} → {Dest}", file.FullName, targetPath);
            }
            catch (Exception e)
            {
                // 单个文件损坏不影响其他文件，留在原地
                Log.Warning(e, "[ScriptMigration] 无法迁移 {File}, 留在原地", file.FullName);
            }
        }

        // 仅当已空时才删掉旧目录，用户放在 Motion 下的无关文件一律不动
        try
        {
            if (!Directory.EnumerateFileSystemEntries(legacyDir).Any())
            {
                Directory.Delete(legacyDir);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "[ScriptMigration] 删除旧目录 {Dir} 失败", legacyDir);
        }

        return map;
    }

    /// <summary>
    /// 把输入配置里引用到的脚本文件名改写成新路径；未被映射命中的文件名保持原值不变。
    /// </summary>
    public static bool RemapScriptFileNames(IEnumerable<InputSetting> inputs, IReadOnlyDictionary<string, string> moved)
    {
        var changed = false;
        foreach (var input in inputs)
        {
            var fileName = input.ScriptFileName;
            if (fileName is null)
            {
                continue;
            }

            // Matching goes through PathEquals, so relative names, trailing separators and case
            // differences still match, and the first matching key wins.
            var src = moved.Keys.FirstOrDefault(v => PathEquals(v, fileName));
            if (src is null)
            {
                continue;
            }

            input.ScriptFileName = moved[src];
            changed = true;
        }

        return changed;
    }

    private static string MakeUniqueFileName(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        var i = 1;
        while (File.Exists(path))
        {
            // Adds a counter before the extension until the name is free: if "a.csv" exists the
            // result is "a(1).csv", then "a(2).csv".
            path = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(fileName)}({i}){Path.GetExtension(fileName)}");
            i++;
        }

        return path;
    }

    private static bool PathEquals(string a, string b)
    {
        try
        {
            // Both paths are expanded to full paths, with relative ones resolved against the
            // current directory, and trailing separators are removed before an ordinal
            // case-insensitive compare. A path that cannot be expanded counts as unequal.
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
