/*
 * Base class for settings that persist themselves as JSON under a shared root directory. Load
 * writes the file from the current values when it is missing; otherwise it first deserializes a
 * throwaway copy to validate the text and only then populates this instance. When that fails, the
 * bad file is renamed with a timestamp suffix, the instance's current values (defaults on a fresh
 * instance) are written, and the outcome is reported through WasResetToDefaults and
 * CorruptFileBackup. Load and Save share one lock per instance, and every write goes to a temp
 * file that then replaces the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteNo.CommonModule.Json;

namespace MotionHost.ViewModels.Settings;

/// <summary>
/// 以 JSON 文件保存在 <see cref="RootDirectory"/> 下的配置基类。
/// 文件读不出来时把它改名备份、以默认值重写,
/// 并通过 <see cref="WasResetToDefaults"/> / <see cref="CorruptFileBackup"/> 报告。
/// </summary>
public class JsonStorage
{
    /// <summary>
    /// Shared by every subclass and read on each access, so changing it redirects where all
    /// instances load and save.
    /// </summary>
    public static string RootDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "MotionHost");

    /// <summary>
    /// Excluded from the JSON; set it before Load or Save to choose the file name, which is
    /// combined with RootDirectory each time.
    /// </summary>
    [JsonIgnore]
    public string StorageFileName { get; set; } = "StorageFile.json";

    private string StorageFile => Path.Combine(RootDirectory, StorageFileName);

    [JsonIgnore]
    public string? CorruptFileBackup { get; private set; }

    [JsonIgnore]
    public bool WasResetToDefaults { get; private set; }

    /// <summary>
    /// Per-instance lock, so loads and saves of different settings objects do not wait on each
    /// other.
    /// </summary>
    private readonly Lock _ioLock = new();

    /// <summary>
    /// 读取配置。文件不存在时写一份默认值;
    /// 读取失败时备份坏文件并以默认值重写。
    /// </summary>
    public void Load()
    {
        lock (_ioLock)
        {
            // Cleared first so each Load reports only its own outcome.
            CorruptFileBackup = null;
            WasResetToDefaults = false;
            if (!File.Exists(StorageFile))
            {
                // A missing file is not treated as corrupt: the values are written and
                // WasResetToDefaults stays false.
                WriteAtomic();
                return;
            }

            try
            {
                LoadValidated();
            }
            catch (Exception ex)
            {
                WasResetToDefaults = true;
                CorruptFileBackup = QuarantineCorruptFile(ex);
                // When the file could not be moved aside, it is left untouched and nothing is
                // written, so the instance just runs on its in-memory values.
                if (CorruptFileBackup != null)
                    WriteAtomic();
            }
        }
    }

    /// <summary>
    /// 先完整反序列化一遍做校验, 通过后再填充到本实例上。
    /// 文件为空或格式不对时抛异常。
    /// </summary>
    private void LoadValidated()
    {
        var filePath = StorageFile;
        var json = File.ReadAllText(filePath);
        // Empty or whitespace-only content counts as corrupt rather than as an empty object.
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException("配置文件内容为空: " + filePath);

        var typeInfo = JsonExt2.Compact.GetTypeInfo(GetType());
        // Validation needs a type the serializer can construct; without one the text goes straight
        // to population, so a bad file is caught only there, possibly after some values were
        // already applied.
        if (typeInfo.CreateObject == null)
        {
            Serilog.Log.Warning("{Type} has no usable parameterless constructor; skipping the pre-validation pass for {File}",
                GetType().Name, filePath);
        }
        else
        {
            // The result is discarded; this only proves the whole text deserializes before any
            // value on this instance is touched.
            JsonSerializer.Deserialize(json, typeInfo);
        }
        JsonExt2.LoadFromJson(this, json, PopulateOptions);
    }

    private string? QuarantineCorruptFile(Exception cause)
    {
        try
        {
            // Second-resolution stamp; if that backup name already exists, -1, -2 and so on are
            // appended until a free name is found.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var backup = StorageFile + ".corrupt-" + stamp;
            int i = 1;
            while (File.Exists(backup))
            {
                backup = $"{StorageFile}.corrupt-{stamp}-{i}";
                i++;
            }
            File.Move(StorageFile, backup);
            Serilog.Log.Error(cause, "Settings file {File} is corrupt; backed up to {Backup} and reset to defaults",
                StorageFile, backup);
            return backup;
        }
        catch (Exception ex)
        {
            // Returning null tells Load not to overwrite the original file.
            Serilog.Log.Error(ex, "Settings file {File} is corrupt and could not be backed up; running on in-memory defaults for this session (original load error: {Cause})",
                StorageFile, cause.Message);
            return null;
        }
    }

    public void Save()
    {
        lock (_ioLock)
        {
            WriteAtomic();
        }
    }

    /// <summary>
    /// 新建实例并读取配置; 读取出错时记日志, 仍以内存中的默认值继续。
    /// </summary>
    protected static T CreateLoaded<T>() where T : JsonStorage, new()
    {
        // Needs a parameterless constructor; any exception from Load is logged and the instance is
        // returned with whatever values it holds.
        var storage = new T();
        try
        {
            storage.Load();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to load {FileName}; continuing on in-memory defaults", storage.StorageFileName);
        }
        return storage;
    }

    // 先写临时文件, 再整体替换目标文件。
    private void WriteAtomic()
    {
        var directory = Path.GetDirectoryName(StorageFile);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Writing a temp file first means a failure mid-write leaves the previous file intact; the
        // move then replaces the target, overwriting it.
        var tempFile = StorageFile + ".tmp";
        JsonExt2.ToJsonFile(this, tempFile, true);
        File.Move(tempFile, StorageFile, true);
    }

    private JsonSerializerOptions? _populateOptions;

    [JsonIgnore]
    private JsonSerializerOptions? PopulateOptions
    {
        get
        {
            // Cached per instance and rebuilt only when JsonExt2.RegistrationVersion differs from
            // the value seen at the last build; the initial -1 forces the first build.
            if (_populateOptions == null || _populateOptionsVersion != JsonExt2.RegistrationVersion)
            {
                _populateOptions = JsonExt2.CreatePopulateOptions(this);
                _populateOptionsVersion = JsonExt2.RegistrationVersion;
            }
            return _populateOptions;
        }
    }

    private int _populateOptionsVersion = -1;
}
