using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using ValteNo.CommonModule.Json;

namespace MotionHost.AppServices.Settings;

/// <summary>
/// Base class for settings persisted as JSON under RootDirectory. Subclass properties are the saved
/// content, and members marked JsonIgnore stay out of the file.
/// </summary>
public class JsonStorage
{
    // 设置文件的根目录,可改写。
    public static string RootDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Torlalin", "MotionHost");

    [JsonIgnore]
    public string StorageFileName { get; set; } = "StorageFile.json";

    private string StorageFile => Path.Combine(RootDirectory, StorageFileName);

    private readonly System.Threading.Lock _ioLock = new();

    /// <summary>
    /// <c>JsonExt2.RegistrationVersion</c> the cached populate options were built under.
    /// When the registration version changes, the options are rebuilt.
    /// </summary>
    private int _populateOptionsVersion = -1;

    /// <summary>
    /// True when the last <see cref="Load"/> found the file corrupt and recovered by
    /// resetting to defaults ("拿到什么就重置什么"). Surfaces the recovery to the user;
    /// cleared at the start of every <see cref="Load"/>.
    /// </summary>
    [JsonIgnore]
    public bool WasResetToDefaults { get; private set; }

    /// <summary>
    /// Path the corrupt file was moved to (<c>{状态文件}.corrupt-{时间戳}</c>) when the last
    /// <see cref="Load"/> recovered it, or <c>null</c> when the file loaded cleanly or the
    /// source file could not be moved aside.
    /// </summary>
    [JsonIgnore]
    public string? CorruptFileBackup { get; private set; }

    /// <summary>
    /// Populate options, built lazily and rebuilt when the converter registrations change.
    /// Shared by the pre-validation pass in <see cref="LoadValidated"/> and by the final populate.
    /// </summary>
    [JsonIgnore]
    private JsonSerializerOptions PopulateOptions
    {
        get
        {
            // The options are rebuilt when JsonExt2.RegistrationVersion changes. Starting at -1
            // and null forces a build on first use.
            if (_populateOptions == null || _populateOptionsVersion != JsonExt2.RegistrationVersion)
            {
                _populateOptions = JsonExt2.CreatePopulateOptions(this);
                _populateOptionsVersion = JsonExt2.RegistrationVersion;
            }

            return _populateOptions;
        }
    }

    private JsonSerializerOptions? _populateOptions;

    public void Load()
    {
        // Load, Save and the recovery path share one lock, so a save cannot interleave with moving
        // a corrupt file aside.
        using var scope = _ioLock.EnterScope();
        CorruptFileBackup = null;
        WasResetToDefaults = false;

        // A missing file is not an error. Current defaults are written out, and the reset flags
        // stay false.
        if (!File.Exists(StorageFile))
        {
            WriteAtomic();
            return;
        }

        try
        {
            LoadValidated();
        }
        catch (Exception ex)
        {
            // 不可增量适配的变化(读文件 IO 失败亦然): 无法从损坏中恢复时,拿到什么就重置什么,不任其卡死启动。
            WasResetToDefaults = true;
            // The reset flag is set even if the move fails. In that case the corrupt file stays in
            // place and is not overwritten, and this session runs on in-memory values.
            CorruptFileBackup = QuarantineCorruptFile(ex);
            if (CorruptFileBackup != null)
            {
                // Write a fresh default file in place of the one moved aside.
                WriteAtomic();
            }
        }
    }

    /// <summary>
    /// Reads the file and first runs a dry deserialization so that mismatched values throw
    /// instead of silently mapping to defaults; then populates this instance.
    /// </summary>
    private void LoadValidated()
    {
        var json = File.ReadAllText(StorageFile);
        // A blank file counts as corrupt, so it goes through backup and reset instead of loading
        // as empty.
        if (string.IsNullOrWhiteSpace(json))
            // Empty/whitespace-only file (manual clear, interrupted first write) must not populate a blank object.
            throw new FormatException($"配置文件内容为空: {StorageFile}");

        var validationInfo = JsonExt2.Compact.GetTypeInfo(GetType());
        // Without a parameterless constructor the strict check is skipped, and only the populate
        // step can detect bad data.
        if (validationInfo.CreateObject == null)
        {
            Log.Warning("{Type} has no usable parameterless constructor; skipping the pre-validation pass for {File}",
                        GetType().Name, StorageFile);
        }
        else
        {
            // The result is discarded. This pass only needs to throw on mismatched values before
            // the live instance is touched.
            JsonSerializer.Deserialize(json, validationInfo);
        }
        JsonExt2.LoadFromJson(this, json, PopulateOptions);
    }

    /// <summary>
    /// Moves a corrupt settings file aside as <c>{StorageFile}.corrupt-{yyyyMMdd-HHmmss}</c>,
    /// preserving the original content for diagnosis instead of overwriting it on the next
    /// <see cref="Save"/>. If another file already holds that name, a numeric suffix is
    /// appended. Any I/O failure is logged and swallowed so a move error can never block startup.
    /// </summary>
    /// <returns>The backup path, or <c>null</c> when the move could not be performed.</returns>
    private string? QuarantineCorruptFile(System.Exception cause)
    {
        try
        {
            // Second resolution. Two failures in the same second get -1, -2 and so on, so no
            // earlier backup is overwritten.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var candidate = StorageFile + ".corrupt-" + timestamp;
            var index = 1;
            while (File.Exists(candidate))
            {
                candidate = $"{StorageFile}.corrupt-{timestamp}-{index}";
                index++;
            }

            // Move rather than copy, so the original bytes survive and the path is free for the
            // default file.
            File.Move(StorageFile, candidate);
            Log.Error(cause, "Settings file {File} is corrupt; backed up to {Backup} and reset to defaults",
                      StorageFile, candidate);
            return candidate;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Settings file {File} is corrupt and could not be backed up; " +
                          "running on in-memory defaults for this session (original load error: {Cause})",
                      StorageFile, cause.Message);
            return null;
        }
    }

    public void Save()
    {
        using var scope = _ioLock.EnterScope();
        // Errors from the write propagate to the caller. Only Load swallows its failures.
        WriteAtomic();
    }

    /// <summary>
    /// Creates an instance of a <see cref="JsonStorage"/> subclass and loads it from disk.
    /// </summary>
    protected static T CreateLoaded<T>() where T : JsonStorage, new()
    {
        // Requires a parameterless constructor. The instance is returned even if Load throws,
        // carrying whatever state it had reached.
        var instance = new T();
        try
        {
            instance.Load();
        }
        catch (Exception ex)
        {
            // A failure while loading must not escape; the instance keeps its in-memory defaults.
            Log.Error(ex, "Failed to load {FileName}; continuing on in-memory defaults", instance.StorageFileName);
        }

        return instance;
    }

    /// <summary>
    /// Write the serialized settings to a sibling temp file, then replace the real file
    /// with it, so a reader never observes a partial write.
    /// </summary>
    private void WriteAtomic()
    {
        var directory = Path.GetDirectoryName(StorageFile);
        // Creates the settings directory on first run. An empty directory name means the path has
        // no folder part.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var tmpFile = StorageFile + ".tmp";
        // Writing the full content to .tmp first means the real file is only ever replaced by a
        // completed write.
        JsonExt2.ToJsonFile(this, tmpFile, writeWithFormatting: true);
        // overwrite: true replaces the existing file in one move. Without it, the move throws once
        // the file exists.
        File.Move(tmpFile, StorageFile, overwrite: true);
    }

}
