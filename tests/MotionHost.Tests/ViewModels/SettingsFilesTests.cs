/*
 * Checks the settings files in the folder that JsonStorage.RootDirectory points to. The tests
 * cover a save and load round trip, and how an unreadable file is backed up, replaced and
 * reported. They also cover how LegacySettingsMigration moves files up from the parent folder, and
 * how ScriptDirectoryMigration sorts old scripts into mode folders only once. The constructor
 * fills the platform slots before each test, so titles and messages come back as their resource
 * keys.
 */
using System.Text.Json.Nodes;
using MotionHost.Cueing;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The settings files under the user's application data, and their migrations.</summary>
[Collection(nameof(EmulatorCollection))]
public class SettingsFilesTests
{
    private static string Root => JsonStorage.RootDirectory;

    public SettingsFilesTests() => FillPlatformSlots();

    [Fact]
    public void SettingsAreSavedAndLoadedBackIntoTheirFiles()
    {
        var main = new MainSettings { Lang = "en", MonitorPort = 10999, RRPList = [[1, 2, 3, 4, 5, 6]] };
        main.HelixSetting.MaxStroke = 321;
        main.Save();
        var mainRead = new MainSettings();
        mainRead.Load();
        // False here means the file was read without falling back to defaults.
        Assert.False(mainRead.WasResetToDefaults);
        Assert.Equal(("en", 10999, 321f), (mainRead.Lang, mainRead.MonitorPort, mainRead.HelixSetting.MaxStroke));
        Assert.Equal([1f, 2, 3, 4, 5, 6], Assert.Single(mainRead.RRPList));

        // The eight inputs are filled in place.
        IOSettings.Default.InputSetting3.IsOn = true;
        IOSettings.Default.InputSetting3.Signal = InputSignals.Neutral;
        IOSettings.Default.Save();
        IOSettings.Reset();
        IOSettings.Default.Load();
        Assert.Equal((true, InputSignals.Neutral), (IOSettings.Default.InputSetting3.IsOn, IOSettings.Default.InputSetting3.Signal));

        // Game settings keep the integrator order by its number; the cueing mode comes from the game.
        var xplane = new XPlaneSettings();
        xplane.CueingSetting.HighPassIntegratorOrder = HighPassIntegratorOrder.ThirdOrder;
        xplane.Save();
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, xplane.StorageFileName)))!;
        // The integrator order is stored as its number, 3, and not its name, and the cueing mode
        // is not written at all.
        Assert.Equal(3, (int)json["CueingSetting"]!["HighPassIntegratorOrder"]!);
        Assert.Null(json["CueingMode"]);
        var xplaneRead = new XPlaneSettings();
        xplaneRead.Load();
        Assert.Equal(HighPassIntegratorOrder.ThirdOrder, xplaneRead.CueingSetting.HighPassIntegratorOrder);
        Assert.Equal(CueingMode.Flight, xplaneRead.CueingMode);
        // The mode follows the game type even with nothing loaded: X-Plane gives Flight and FH5
        // gives Racing.
        Assert.Equal(CueingMode.Racing, new FH5Settings().CueingMode);
    }

    [Fact]
    public void AnUnreadableFileIsSetAsideResetAndReportedOnce()
    {
        var settings = new TurntableSettings();
        var file = Path.Combine(Root, settings.StorageFileName);
        Directory.CreateDirectory(Root);
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(file, "{ \"IsEnabled\": tru");

        // Loading through the report marks the settings as reset, keeps the bad text in
        // CorruptFileBackup and leaves a parseable file in its place, as the checks below show.
        SettingsResetReport.Load(settings, settings.StorageFileName);

        Assert.True(settings.WasResetToDefaults);
        Assert.Equal("{ \"IsEnabled\": tru", File.ReadAllText(settings.CorruptFileBackup!));
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(file)));
        Assert.True(SettingsResetReport.TryTake(out var title, out var message));
        Assert.Equal("LangResTitleSettingsFileReset", title);
        Assert.Equal("LangResMsgSettingsFileReset", message);
        // With the message resource turned into the bare placeholder, the report's text shows what
        // it fills in: the file name, a new line, four spaces, an arrow and the backup path.
        CurrentPlatformResources(key => key == "LangResMsgSettingsFileReset" ? "{files}" : key);
        // Note queues a report without loading. TryTake hands that report out once and then
        // returns false.
        SettingsResetReport.Note(settings, settings.StorageFileName);
        Assert.True(SettingsResetReport.TryTake(out _, out message));
        Assert.Equal($"{settings.StorageFileName}{Environment.NewLine}    → {settings.CorruptFileBackup}", message);
        Assert.False(SettingsResetReport.TryTake(out _, out _));

        // A file that reads well is not reported.
        SettingsResetReport.Load(settings, settings.StorageFileName);
        Assert.False(SettingsResetReport.TryTake(out _, out _));
    }

    [Fact]
    public void LegacyFilesMoveIntoTheSettingsFolderWithoutOverwritingNewerOnes()
    {
        var oldDir = Path.GetDirectoryName(Root)!;
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(oldDir, "settings.json"), "{\"HelixSetting\":{\"MaxStroke\":123}}");
        // With the targets removed, the old settings.json is what MainSettings loads next, and
        // RockerSettings.json reappears as JoystickSettings.json.
        File.Delete(Path.Combine(Root, "MainSettings.json"));
        File.Delete(Path.Combine(Root, "JoystickSettings.json"));
        File.WriteAllText(Path.Combine(oldDir, "RockerSettings.json"), "{\"rocker\":1}");
        File.WriteAllText(Path.Combine(oldDir, "XPlaneSettings.json"), "{\"old\":1}");
        File.WriteAllText(Path.Combine(Root, "XPlaneSettings.json"), "{\"new\":1}");

        // Afterwards the old XPlaneSettings.json is dropped rather than overwriting the newer
        // copy, and all three old files are gone from the parent folder.
        LegacySettingsMigration.Run();

        var main = new MainSettings();
        main.Load();
        Assert.Equal(123, main.HelixSetting.MaxStroke);
        Assert.Equal("{\"rocker\":1}", File.ReadAllText(Path.Combine(Root, "JoystickSettings.json")));
        Assert.Equal("{\"new\":1}", File.ReadAllText(Path.Combine(Root, "XPlaneSettings.json")));
        Assert.Empty(new[] { "settings.json", "RockerSettings.json", "XPlaneSettings.json" }.Where(f => File.Exists(Path.Combine(oldDir, f))));
        Assert.False(File.Exists(Path.Combine(Root, "RockerSettings.json")));

        // Another program's settings.json stays where it is.
        File.WriteAllText(Path.Combine(oldDir, "settings.json"), "{\"other\":1}");
        LegacySettingsMigration.Run();
        Assert.True(File.Exists(Path.Combine(oldDir, "settings.json")));
        File.Delete(Path.Combine(oldDir, "settings.json"));

        // A settings.json in the settings folder is newer than the old folder's, and wins.
        File.Delete(Path.Combine(Root, "MainSettings.json"));
        File.WriteAllText(Path.Combine(oldDir, "settings.json"), "{\"HelixSetting\":{\"MaxStroke\":123}}");
        // Both folders hold a settings.json. The one in the settings folder is loaded (456), and
        // the old one is deleted.
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{\"HelixSetting\":{\"MaxStroke\":456}}");
        LegacySettingsMigration.Run();
        main.Load();
        Assert.Equal(456, main.HelixSetting.MaxStroke);
        Assert.False(File.Exists(Path.Combine(oldDir, "settings.json")));
    }

    [Fact]
    public void OldScriptsAreSortedByModeAndTheInputsFollowThemOnce()
    {
        Directory.CreateDirectory(ScriptDirectories.Legacy);
        var pose = Path.Combine(ScriptDirectories.Legacy, "wave.csv");
        var stroke = Path.Combine(ScriptDirectories.Legacy, "lift.csv");
        // Each file has seven columns. The first file is sorted as poses and the second as stroke
        // percentages, and each goes to its mode's folder.
        File.WriteAllText(pose, "0,0,0,0,0,-5,0\n1,0,0,0,0,-5,0\n");
        File.WriteAllText(stroke, "50,50,50,50,50,50,0\n");
        Directory.CreateDirectory(ScriptDirectories.Pose);
        // Because this name is already taken in the target folder, the moved file becomes
        // wave(1).csv.
        File.WriteAllText(Path.Combine(ScriptDirectories.Pose, "wave.csv"), "already there");
        IOSettings.Default.InputSetting1.ScriptFileName = pose;
        // Clearing the flag makes Run do the migration, and Run sets and saves the flag
        // afterwards.
        MainSettings.Default.ScriptsMigrated = false;

        ScriptDirectoryMigration.Run();

        var movedPose = Path.Combine(ScriptDirectories.Pose, "wave(1).csv");
        Assert.True(File.Exists(movedPose));
        Assert.True(File.Exists(Path.Combine(ScriptDirectories.StrokePercent, "lift.csv")));
        Assert.False(Directory.Exists(ScriptDirectories.Legacy));
        // The input that pointed at the old path now points at the moved file.
        Assert.Equal(movedPose, IOSettings.Default.InputSetting1.ScriptFileName);
        var main = new MainSettings();
        main.Load();
        Assert.True(main.ScriptsMigrated);

        // Done once: a later start leaves a new legacy folder alone.
        Directory.CreateDirectory(ScriptDirectories.Legacy);
        File.WriteAllText(Path.Combine(ScriptDirectories.Legacy, "late.csv"), "0,0,0,0,0,-5,0\n");
        // With the flag saved as true, this run leaves late.csv where it is.
        ScriptDirectoryMigration.Run();
        Assert.True(File.Exists(Path.Combine(ScriptDirectories.Legacy, "late.csv")));
        Directory.Delete(ScriptDirectories.Legacy, true);
        IOSettings.Default.InputSetting1.ScriptFileName = null;
        IOSettings.Default.Save();
    }

    /// <summary>
    /// Replaces only the resource lookup. The next test's constructor restores the key-returning
    /// lookup through FillPlatformSlots.
    /// </summary>
    private static void CurrentPlatformResources(Func<string, object?> getResource)
        => MotionHost.ViewModels.CrossPlatform.CurrentPlatform.GetResource = getResource;
}
