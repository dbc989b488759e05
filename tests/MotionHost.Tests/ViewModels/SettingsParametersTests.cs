/*
 * Exercises the two controller-parameter editors in the settings window against the files the
 * emulated controller serves, and reads those files straight from its folder to compare. The
 * motion page builds typed field cards from the controller's metadata, checks each value against
 * the metadata limits, writes edits back and exports. The raw editor fills forms from the text,
 * flags broken JSON, applies the washout to the running controller and writes the files.
 * ControllerFolder takes a snapshot of the controller's folder per test and restores it in
 * Dispose. NextFolder is set before an export to choose the target folder.
 */
using System.Text.Json.Nodes;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MotionSettings;
using MotionHost.ViewModels.Toasts;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The controller's parameter files in the settings window: the motion page (field cards over the
/// device's metadata) and the raw TFTP editor, both read from and written to the emulated
/// controller.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class SettingsParametersTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// The snapshot is taken per test instance, so each test's changes to the controller's files
    /// are undone.
    /// </summary>
    private readonly ControllerFolder _controller = new();
    /// <summary>
    /// Export target for both editors; Dispose deletes it recursively.
    /// </summary>
    private readonly string _export = Directory.CreateTempSubdirectory("parameters-").FullName;

    /// <summary>The metadata a controller ships for its GeneralParas page.</summary>
    private const string ParasMeta = """
        {
          "$schemaVersion": 2,
          "GeneralParas": {
            "$groups": [ { "id": "limits", "name": { "zh": "极限", "en": "Limits" }, "fields": [ "MaxPitch", "MinPitch" ] } ],
            "MaxPitch": { "name": { "zh": "最大俯仰", "en": "Max pitch" }, "unit": "deg", "type": "float", "min": 0, "max": 30 }
          }
        }
        """;

    /// <summary>
    /// Reads one top-level number so that values are compared and text formatting does not matter.
    /// </summary>
    private static double Number(string json, string key) => (double)JsonNode.Parse(json)![key]!;

    [Fact]
    public async Task TheMotionPageShowsTheFilesAsCardsRefusesAValueOutOfRangeWritesTheEditBackAndExports()
    {
        // The metadata is put in place before connecting so the page reads it along with the
        // parameter files.
        _controller.Put("ParasMeta.json", ParasMeta);
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var window = CreateContainer(motion).Resolve<SettingsWindowViewModel>();
        // Real message box and toast managers are used so that refusals and success toasts can be
        // observed.
        window.MessageBoxManager = MessageBoxManager.Default;
        window.ToastManager = new ToastManager();
        // English is chosen so that display names come from the "en" entries.
        window.Language.IsEnglish = true;
        window.Activate();
        await window.WaitPageReadyForCaptureAsync();

        // The page opens on the connected emulator, read at once, as field cards.
        Assert.Equal(SettingsWindowViewModel.PageMotionSettings, window.SelectedIndex);
        var settings = window.MotionSettings!;
        // Opening the page reads the device at once and starts in simple mode, which shows cards.
        Assert.True(settings.AlreadyRead && settings.IsSimpleMode);
        Assert.Equal(_controller.Read("GeneralParas.json"), settings.GeneralParasText);
        Assert.Equal(_controller.Read("Washout.json"), settings.WashoutText);
        var limits = settings.Pages[0].Groups[0];
        Assert.Equal("Limits", limits.Title);
        // MinPitch is listed because the group names it, even though only MaxPitch has its own
        // field metadata.
        Assert.Equal(["MaxPitch", "MinPitch"], limits.Fields.Select(f => f.JsonKey));
        var maxPitch = Assert.IsType<JsonNumberFieldViewModel>(limits.Fields[0]);
        // The metadata max of 30 becomes the editor's upper limit.
        Assert.Equal(("Max pitch", "deg", 30.0), (maxPitch.DisplayName, maxPitch.Unit, maxPitch.Editor.MaxValue));

        // Out of range: the card says so, the write is refused and the device keeps its value.
        var pitchOnDevice = Number(_controller.Read("GeneralParas.json"), "MaxPitch");
        // 45 exceeds the max of 30, so the card shows an error and the write stops at a box naming
        // the field.
        maxPitch.Editor.Text = "45";
        Assert.True(maxPitch.HasError);
        await settings.WriteCommand.Execute();
        var refused = OpenMessageBoxes().Single();
        Assert.Equal("LangResInvalidValue", refused.Title);
        Assert.Contains("Max pitch", refused.Message);
        refused.Click("LangResOK");
        Assert.Equal(pitchOnDevice, Number(_controller.Read("GeneralParas.json"), "MaxPitch"));

        // 25 lies within 0 to 30, so the write goes through and a success toast is shown.
        maxPitch.Editor.Text = "25";
        await settings.WriteCommand.Execute();
        Assert.Empty(OpenMessageBoxes());
        Assert.Equal("LangResSuccessToSaveSettings", window.ToastManager.Toasts.Last().Text);
        Assert.Equal(25, Number(_controller.Read("GeneralParas.json"), "MaxPitch"));
        // After the write, Model3D on the device matches the page's text.
        Assert.Equal(settings.Model3DText, _controller.Read("Model3D.json"));

        // The export reads the device afresh, its metadata and code tables with it.
        NextFolder = _export;
        await settings.ExportCommand.Execute();
        foreach (var file in new[] { "GeneralParas.json", "Washout.json", "Info.json", "ParasMeta.json", "WarningCodes.json" })
            Assert.Equal(_controller.Read(file), File.ReadAllText(Path.Combine(_export, file)));
    }

    [Fact]
    public void CardsCommitTheirTypesAndNeitherViewIsLeftWithAnErrorStanding()
    {
        using var motion = new MotionBase();
        var settings = CreateContainer(motion).Resolve<MotionSettingsViewModel>();
        settings.MessageBoxManager = MessageBoxManager.Default;
        // Switches to text mode so the texts can be set directly before going back to the cards.
        settings.ToggleSimpleModeCommand.Execute();
        Assert.False(settings.IsSimpleMode);
        // Every page is emptied so only GeneralParas produces cards.
        foreach (var page in settings.Pages) page.JsonText = "{}";
        settings.GeneralParasText = """{ "Count": 3, "Gain": 1.5, "Steps": 2, "HostIP": "10.0.0.1" }""";
        // Only Steps and HostIP get declared types; Count and Gain remain plain numbers taken from
        // their JSON values.
        var meta = ParasMetaJson.TryParseDevice("""{ "GeneralParas": { "Steps": { "type": "int" }, "HostIP": { "type": "ip" } } }""", FieldMetadataSet.Empty);
        foreach (var page in settings.Pages) page.ApplyMetadata(meta);

        settings.ToggleSimpleModeCommand.Execute();
        Assert.True(settings.IsSimpleMode);
        var fields = settings.Pages[0].Fields.ToDictionary(f => f.JsonKey);
        ((JsonNumberFieldViewModel)fields["Count"]).Editor.Text = "4";
        ((JsonNumberFieldViewModel)fields["Gain"]).Editor.Text = "2";
        var steps = ((JsonNumberFieldViewModel)fields["Steps"]).Editor;
        // 2.5 breaks the int type declared for Steps.
        steps.Text = "2.5";
        Assert.Equal("LangResFieldMustBeInteger", steps.ErrorMessage);
        var ip = (JsonIpFieldViewModel)fields["HostIP"];
        // 300 is outside an IPv4 octet's range of 0 to 255.
        ip.Text = "10.0.0.300";
        Assert.True(ip.HasError);

        // Leaving the cards with errors standing is refused, every error listed.
        settings.ToggleSimpleModeCommand.Execute();
        // The toggle is refused and the box lists one line per error, each holding " / ", which
        // gives two here.
        Assert.True(settings.IsSimpleMode);
        var box = OpenMessageBoxes().Single();
        Assert.Equal(2, box.Message!.Split("\r\n").Count(line => line.Contains(" / ")));
        box.Click("LangResOK");

        // With both errors corrected, the toggle commits the cards back into the text.
        steps.Text = "5";
        ip.Text = "10.0.0.3";
        settings.ToggleSimpleModeCommand.Execute();
        Assert.False(settings.IsSimpleMode);
        var general = JsonNode.Parse(settings.GeneralParasText)!;
        // Count and Steps stay integers, Gain is written as a double (2 becomes 2.0) and HostIP
        // remains a string.
        Assert.Equal("""{"Count":4,"Gain":2.0,"Steps":5,"HostIP":"10.0.0.3"}""", general.ToJsonString());

        // Broken text is flagged where it is typed, and the cards are not built over it.
        settings.HardwareText = """{ "stroke": """;
        // The indexer returns the validation message for a property, here the syntax-error key.
        Assert.StartsWith("LangResJsonSyntaxError", settings[nameof(settings.HardwareText)]);
        settings.ToggleSimpleModeCommand.Execute();
        // No cards are built: the mode stays text and a box reports the syntax error.
        Assert.False(settings.IsSimpleMode);
        Assert.Equal("LangResJsonSyntaxError", OpenMessageBoxes().Single().Title);
    }

    [Fact]
    public async Task TheRawEditorReadsFillsItsFormsChecksTheTextExportsAppliesTheWashoutAndWritesTheFiles()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var editor = CreateContainer(motion).Resolve<TftpSettingsViewModel>();

        // Reading fetches the files from the controller and confirms with a message box.
        await editor.ReadCommand.Execute();
        var read = OpenMessageBoxes().Single();
        Assert.Equal("LangResSuccessToReadSettings", read.Message);
        read.Click("LangResOK");
        Assert.Equal(_controller.Read("Hardware.json"), editor.HardwareText);
        Assert.Equal(_controller.Read("License.json"), editor.LicenseText);

        // The forms hold the files' values; what is edited there goes back into the text.
        editor.IsSimpleMode = true;
        // Simple mode parses the texts into the form view models.
        Assert.Equal(Number(editor.GeneralParasText, "MaxPitch"), editor.GeneralParasVM.MaxPitch);
        Assert.Equal(Number(editor.WashoutText, "hp_cutoff_acc"), editor.WashoutVM.hp_cutoff_acc);
        editor.GeneralParasVM.MaxPitch = 18;
        editor.WashoutVM.kp_acc_x = 0.75f;
        editor.WashoutVM.hp_cutoff_acc = 1.5f;
        // Leaving simple mode serializes the form values back into the texts.
        editor.IsSimpleMode = false;
        Assert.Equal((18, 0.75), (Number(editor.GeneralParasText, "MaxPitch"), Number(editor.WashoutText, "kp_acc_x")));

        // A file that is not JSON is flagged, and nothing is exported while it stands.
        var homePulse = editor.HomePulseText;
        // Truncated JSON, to check that export refuses while an error stands.
        editor.HomePulseText = "{ \"HomePulse\": [1, 2";
        Assert.StartsWith("LangResJsonSyntaxError", editor[nameof(editor.HomePulseText)]);
        NextFolder = _export;
        // Export shows a box and writes no file while the error stands.
        editor.ExportCommand.Execute();
        OpenMessageBoxes().Single().Click("LangResOK");
        Assert.Empty(Directory.GetFiles(_export));
        editor.HomePulseText = homePulse;
        editor.ExportCommand.Execute();
        Assert.Equal(editor.WashoutText, File.ReadAllText(Path.Combine(_export, "Washout.json")));
        // With valid text restored, the export writes six files.
        Assert.Equal(6, Directory.GetFiles(_export).Length);

        // The washout is applied to the running controller at once.
        await editor.ApplyWashoutCommand.Execute();
        // The applied notice is picked out by its title.
        OpenMessageBoxes().Single(b => b.Title == "LangResWashoutParametersAppliedTitle").Click("LangResOK");
        // The emulator shows kp_acc_x as KpSurge and hp_cutoff_acc as AccHpCutoff.
        await WaitUntil(() => emulator.Platform.Washout.KpSurge == 0.75f, what: "the washout on the controller");
        Assert.Equal(1.5f, emulator.Platform.Washout.AccHpCutoff);

        await editor.WriteCommand.Execute();
        Assert.Equal("LangResSuccessToSaveSettings", OpenMessageBoxes().Single().Message);
        // The form edits made earlier are now in the controller's files.
        Assert.Equal((18, 0.75), (Number(_controller.Read("GeneralParas.json"), "MaxPitch"), Number(_controller.Read("Washout.json"), "kp_acc_x")));
    }

    public void Dispose()
    {
        // Clears the picker override so later tests are not sent to this folder, which is deleted
        // below.
        NextFolder = null;
        CloseAllMessageBoxes();
        _controller.Dispose();
        Directory.Delete(_export, true);
    }
}

/// <summary>
/// The emulated controller's parameter folder, which its TFTP server serves: files a test adds or
/// that the host writes there are put back as they were when the test ends.
/// </summary>
internal sealed class ControllerFolder : IDisposable
{
    /// <summary>
    /// The emulator's storage directory, which its TFTP server serves.
    /// </summary>
    private static string Root => global::Emulator.JsonStorage.DefaultStorageDirectory;

    /// <summary>
    /// Byte snapshot of every file present at construction, keyed by file name.
    /// </summary>
    private readonly Dictionary<string, byte[]> _before =
        Directory.GetFiles(Root).ToDictionary(f => Path.GetFileName(f), File.ReadAllBytes);

    public string PathOf(string file) => Path.Combine(Root, file);

    public string Read(string file) => File.ReadAllText(PathOf(file));

    public void Put(string file, string text) => File.WriteAllText(PathOf(file), text);

    /// <summary>
    /// Deletes files added since the snapshot, then rewrites only those that are missing or differ,
    /// leaving unchanged files alone.
    /// </summary>
    public void Dispose()
    {
        foreach (var file in Directory.GetFiles(Root).Where(f => !_before.ContainsKey(Path.GetFileName(f))))
            File.Delete(file);
        foreach (var (name, bytes) in _before)
        {
            if (!File.Exists(PathOf(name)) || !File.ReadAllBytes(PathOf(name)).AsSpan().SequenceEqual(bytes))
                File.WriteAllBytes(PathOf(name), bytes);
        }
    }
}
