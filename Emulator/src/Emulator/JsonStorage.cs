/*
 * Keeps an object as a JSON file at StorageDirectory/StorageFileName. Load reads the file if it
 * exists and then writes the object back, and Save only writes. Set both path properties before
 * either call, as EmulatorSettings does in its constructor.
 */
using System;
using System.IO;
using System.Text.Json;
using ValteNo.CommonModule.Json;

namespace Emulator;

public class JsonStorage
{
    /// <summary>
    /// This is also the folder OpenPlayback reads playback CSV files from.
    /// </summary>
    public static string DefaultStorageDirectory => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Torlalin", "Emulator", "6dofs");

    /// <summary>
    /// "StorageFile.json"
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StorageFileName { get; set; } = "StorageFile.json";

    /// <summary>
    /// Archive directory for the data files
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StorageDirectory { get; set; } = DefaultStorageDirectory;

    /// <summary>
    /// This is recomputed on each access, so a changed path takes effect at the next Load or Save.
    /// </summary>
    private string StorageFile => Path.Combine(StorageDirectory, StorageFileName);

    public void Load()
    {
        if (File.Exists(StorageFile))
        {
            this.LoadFromJsonFile(StorageFile);
        }

        // Runs even when no file existed, so the first Load writes the current field values as a
        // new file.
        this.ToJsonFile(StorageFile, true);  // update the file even if there isn't one
    }

    public void Save()
    {
        this.ToJsonFile(StorageFile, true);
    }
}
