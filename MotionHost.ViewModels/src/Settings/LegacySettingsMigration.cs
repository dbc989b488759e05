/*
 * Moves settings files from the parent folder of JsonStorage.RootDirectory into that root,
 * renaming two of them on the way. Each move goes through MigrateSettingFile, which deletes the
 * old copy instead when the target already exists, and which swallows any error. Because an
 * existing target wins, this has to run before settings are saved for the first time. Otherwise
 * default files written first would cause the old files to be deleted. The calls run in a fixed
 * order, and later ones rely on files moved by earlier ones.
 */
using MotionHost.ViewModels.Settings;
using Serilog;

namespace MotionHost.ViewModels.Settings;

/// <summary>
/// 把设置 JSON 从执行目录搬到 JsonStorage 的根目录。新目录里若没有同名
/// 文件就把老文件原地搬过来, 免得设置被默认值盖掉; 已有则删除老文件。
/// </summary>
public static class LegacySettingsMigration
{
    public static void Run()
    {
        var newDir = JsonStorage.RootDirectory;
        // GetDirectoryName returns null when the root has no parent, such as a drive root, and
        // then nothing is migrated.
        var oldDir = Path.GetDirectoryName(newDir);   // 执行目录本身
        if (oldDir is null)
        {
            return;
        }

        // --- 老目录 -> 新目录 ---
        MigrateSettingFile(Old("IOSettings.json"), New("IOSettings.json"));
        MigrateSettingFile(Old("MFSSettings.json"), New("MFSSettings.json"));
        MigrateSettingFile(Old("P3Dv6Settings.json"), New("P3Dv6Settings.json"));
        MigrateSettingFile(Old("RockerSettings.json"), New("RockerSettings.json"));
        // Runs after the RockerSettings move, so a file just brought into the new folder is
        // renamed in the same pass. If JoystickSettings.json already exists, the Rocker file is
        // deleted instead.
        MigrateSettingFile(New("RockerSettings.json"), New("JoystickSettings.json"));   // Rocker 重命名为 Joystick
        MigrateSettingFile(Old("SimToolSettings.json"), New("SimToolSettings.json"));
        MigrateSettingFile(Old("XPlaneSettings.json"), New("XPlaneSettings.json"));
        MigrateSettingFile(Old("ManuallyAddedDevices.json"), New("ManuallyAddedDevices.json"));

        // --- MainSettings 系列: 老名是 settings.json ---
        // 但 settings.json 也可能是别的程序的配置文件名, 必须确认内容是本程序的设置再搬。
        // 新目录里存成 settings.json 的设置较新, 先改名为 MainSettings.json, 老目录的同名文件随后被删除。
        MigrateSettingFile(New("settings.json"), New("MainSettings.json"),
            text => text.Contains("HelixSetting"));

        // Runs after the new-folder rename, so if that step produced MainSettings.json, the
        // old-folder settings.json is deleted rather than moved. A file whose text lacks
        // HelixSetting is left alone.
        MigrateSettingFile(Old("settings.json"), New("MainSettings.json"),
            text => text.Contains("HelixSetting"));

        // These local functions capture oldDir, which is non-null past the check above.
        string Old(string name) => Path.Combine(oldDir, name);
        string New(string name) => Path.Combine(newDir, name);
    }

    /// <summary>
    /// Returns without acting when the source is missing or fails the content guard. Otherwise it
    /// moves the source to the target, or deletes the source when the target already exists.
    /// </summary>
    private static void MigrateSettingFile(string source, string target, Func<string, bool>? contentGuard = null)
    {
        try
        {
            if (!File.Exists(source))
            {
                return;
            }
            // The guard reads the whole source file as text. With no guard, the file is moved
            // regardless of its content.
            if (contentGuard is not null && !contentGuard(File.ReadAllText(source)))
            {
                return;
            }
            if (File.Exists(target))
            {
                File.Delete(source);
            }
            else
            {
                // The target is built by Path.Combine from a directory, so its directory name is
                // non-null, and CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(source, target);
            }
        }
        catch (Exception ex)
        {
            // Failures such as a locked file are logged at debug level and the source stays in
            // place, so the next run tries again.
            Log.Debug(ex, "Setting file migration skipped: {Source} -> {Target}", source, target);
        }
    }
}
