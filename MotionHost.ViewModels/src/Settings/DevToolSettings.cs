/*
 * Keeps developer diagnostics switches and two refresh-rate caps, which are read once from a JSON
 * file under the user's application-data folder. Default calls Load on first access and caches the
 * result for the life of the process, so later edits to the file are not seen. Load returns fresh
 * defaults when the file is missing or fails to parse. Otherwise it forces both rates into the
 * allowed set of 0, 30 or 60. The class only reads the file and has no way to write it.
 */
using System.IO;
using System.Text.Json.Serialization;
using Serilog;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels.Settings;

/// <summary>
/// Developer-only diagnostics switches, read from <c>DevToolSettings.json</c> in the user's
/// application-data folder. Absent file == every dev tool off. File IO is best-effort (never throws).
/// </summary>
public class DevToolSettings
{
    private static DevToolSettings? _default;
    public static DevToolSettings Default => _default ??= Load();

    public bool EnableScreenshotTool { get; set; }
    public bool EnableE2ETool { get; set; }
    public bool EnableStartupTiming { get; set; }
    public bool EnableLinkDiagnosticsLog { get; set; }

    /// <summary>3D / OpenGL 渲染刷新率上限:0 = 不限、30 / 60 帧/秒。</summary>
    public int ThreeDRefreshRate { get; set; }

    /// <summary>
    /// The path is rebuilt on each access, and Load uses it twice: once for the existence check and
    /// once for the read.
    /// </summary>
    private static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost", "DevToolSettings.json");

    private static DevToolSettings Load()
    {
        if (!File.Exists(SettingsFile))
        {
            return new DevToolSettings();
        }
        try
        {
            var settings = File.ReadAllText(SettingsFile).FromJson<DevToolSettings>();
            // A value outside 0, 30 or 60 is replaced, so 45 becomes 30. A file that omits the key
            // keeps the initializer's 30.
            if (settings.LiveValueRefreshRate is not (0 or 30 or 60))
            {
                Log.Warning("DevToolSettings.LiveValueRefreshRate={Value} 不是 30 / 60 / 0, 按 30 处理", settings.LiveValueRefreshRate);
                settings.LiveValueRefreshRate = 30;
            }
            // Unlike the live-value rate, an invalid 3D rate falls back to 0, so 45 here ends up
            // meaning no cap.
            if (settings.ThreeDRefreshRate is not (0 or 30 or 60))
            {
                Log.Warning("DevToolSettings.ThreeDRefreshRate={Value} 不是 30 / 60 / 0, 按 0 (不限) 处理", settings.ThreeDRefreshRate);
                settings.ThreeDRefreshRate = 0;
            }
            return settings;
        }
        catch (Exception e)
        {
            // Any read or parse error lands here and yields all-default settings, with every flag
            // false.
            Log.Warning(e, "Failed to load DevToolSettings.json — dev tools stay disabled");
            return new DevToolSettings();
        }
    }

    /// <summary>在线数据的显示更新频率：30 / 60 帧/秒，或 0 = 不限。</summary>
    public int LiveValueRefreshRate { get; set; } = 30;
}
