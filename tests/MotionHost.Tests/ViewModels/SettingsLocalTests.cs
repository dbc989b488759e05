/*
 * Drives the settings the host stores itself through view models resolved from a container over a
 * MotionBase. After each change it reloads the stored settings, or reads the file directly, to
 * check what reached disk. Several tests reset or re-save the shared default settings afterwards
 * so later tests in the emulator collection start clean. Script writes files into the host's
 * shared script directories and records each path, and Dispose deletes those paths along with the
 * temporary folder.
 */
using System.Text.Json.Nodes;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.Tests.Devices;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.MotionSettings;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Tools.Signal;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The settings the host keeps itself: the onboard and external IO pages, the signal and
/// signal-script windows, the language and the RRP sets.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class SettingsLocalTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// Per-test temporary folder for files that need not sit in a script directory; Dispose deletes
    /// it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("local-settings-").FullName;
    /// <summary>
    /// Paths written by Script are deleted one by one in Dispose, because they sit in shared script
    /// directories rather than in _dir.
    /// </summary>
    private readonly List<string> _scripts = [];

    /// <summary>
    /// Creates the directory if needed, writes each line, records the path for cleanup and returns
    /// the full path, which tests compare with stored file names.
    /// </summary>
    private string Script(string directory, string name, params string[] lines)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        File.WriteAllLines(path, lines);
        _scripts.Add(path);
        return path;
    }

    [Fact]
    public void TheOnboardInputsAreReadFromTheirFileWrittenBackAndReset()
    {
        // Pose scripts feed PlayScript inputs; the stroke-percent file is what
        // StrokePercentScriptFilesList offers below.
        var pose = Script(ScriptDirectories.Pose, "io-wave.csv", "0,0,0,0,0,-5,0", "1,0,0,0,0,-5,0");
        Script(ScriptDirectories.StrokePercent, "io-lift.csv", "50,50,50,50,50,50,0");
        // DI2 is seeded through the stored settings and saved, so the view model has to read it
        // back when it is constructed.
        var input2 = IOSettings.Default.InputSetting2;
        (input2.IsOn, input2.Signal, input2.ScriptFileName) = (true, InputSignals.PlayScript, pose);
        IOSettings.Default.Save();
        using var motion = new MotionBase();
        var io = CreateContainer(motion).Resolve<IOSettingsViewModel>();

        // Index 1 is the row titled DI2, as the next assertion checks.
        var di2 = io.IOSettingViewModels[1];
        Assert.Equal(("DI2", true, InputSignals.PlayScript, pose), (di2.Title, di2.IsOn, di2.Signal, di2.FileListItem?.FullName));
        // With PlayScript selected, the row offers a cancel action, which is set below.
        Assert.True(di2.ShowsCancelAction);
        di2.Signal = InputSignals.PlayStrokeScript;
        // The stroke script is picked from the listed files, so the stored name is checked only by
        // its ending.
        di2.StrokeScriptFileListItem = io.StrokePercentScriptFilesList.Single(f => f.FileName == "io-lift.csv");
        di2.CancelAction = InputCancelActions.Stop;
        // Row index 6 corresponds to InputSetting7, which is checked after the reload.
        io.IOSettingViewModels[6].Signal = InputSignals.Neutral;
        io.WriteCommand.Execute();

        // Reset followed by Load drops the in-memory instance, so the assertions see only what
        // WriteCommand saved.
        IOSettings.Reset();
        IOSettings.Default.Load();
        input2 = IOSettings.Default.InputSetting2;
        // ScriptFileName keeps the pose path even though the signal moved to the stroke script.
        Assert.Equal((InputSignals.PlayStrokeScript, pose, InputCancelActions.Stop), (input2.Signal, input2.ScriptFileName, input2.CancelAction));
        Assert.EndsWith("io-lift.csv", input2.StrokeScriptFileName);
        Assert.Equal(InputSignals.Neutral, IOSettings.Default.InputSetting7.Signal);

        // DefaultCommand turns every row off with no signal and also saves that state, as the
        // reload shows with every script name null.
        io.DefaultCommand.Execute();
        Assert.All(io.IOSettingViewModels, row => Assert.Equal((false, InputSignals.None), (row.IsOn, row.Signal)));
        IOSettings.Reset();
        IOSettings.Default.Load();
        Assert.All(IOSettings.Default.EnumerableInputs(), input => Assert.Null(input.ScriptFileName));
    }

    [Fact]
    public async Task TheExternalBoxPageSavesItsSignalsAndPointsTheClientAtTheBoxGiven()
    {
        // IOBox listens on a local port and counts the connections it accepts.
        using var box = new IOBox();
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        var external = container.Resolve<ExternalIOSettingsViewModel>();
        var status = container.Resolve<ExternalIOStatusViewModel>();
        try
        {
            // The Temp properties hold edits on the page until Apply validates, saves and
            // reconnects.
            external.TempServerHost = "127.0.0.1";
            external.TempServerPort = box.Port;
            external.TempIsEnabled = true;
            external.IOXSettingViewModels[0].IsOn = true;
            external.IOXSettingViewModels[0].Signal = InputSignals.Descend;
            // X rows carry input signals and Y rows carry output signals; indices 0 and 3 are
            // saved as X1 and Y4.
            external.IOYSettingViewModels[3].Signal = OutputSignals.JoystickSwitch;
            external.Apply();

            // Apply connects asynchronously, so the test polls until the status page's client is
            // connected and the box has seen exactly one connection.
            await WaitUntil(() => status.ExternalIOClient.IsConnected && box.Connections == 1, what: "the client at the box");
            // A fresh instance reads the stored file, so the values must have been saved and not
            // just held in memory.
            var saved = new ExternalIOSettings();
            saved.Load();
            Assert.Equal(("127.0.0.1", box.Port, true), (saved.ServerHost, saved.ServerPort, saved.IsEnabled));
            Assert.Equal((true, InputSignals.Descend, OutputSignals.JoystickSwitch), (saved.X1.IsOn, saved.X1.Signal, saved.Y4.Signal));

            // A port out of range is refused before anything is saved or reconnected.
            external.TempServerPort = 0;
            // A row change made together with the bad port must not reach the file either.
            external.IOXSettingViewModels[1].IsOn = true;
            Assert.Equal("LangResInvalidExternalIOPort", Assert.Throws<InvalidOperationException>(external.Apply).Message);
            saved.Load();
            // The earlier port and X2's off state remain, and the existing connection stays up.
            Assert.Equal((box.Port, false), (saved.ServerPort, saved.X2.IsOn));
            Assert.True(status.ExternalIOClient.IsConnected);
        }
        finally
        {
            // Disables the shared default client and saves the default external IO settings, so
            // later tests do not inherit this box's port.
            ExternalIOClient.Default.IsEnable = false;
            ExternalIOSettings.Reset();
            ExternalIOSettings.Default.Save();
        }
    }

    [Fact]
    public async Task TheSignalWindowPlaysItsFileToTheControllerWhenTheBoxRaisesInput1()
    {
        using var box = new IOBox();
        // The signal window reaches the box through the default external IO settings, so they are
        // pointed at this box first.
        ExternalIOSettings.Default.ServerHost = "127.0.0.1";
        ExternalIOSettings.Default.ServerPort = box.Port;
        // Thirty identical rows give a CsvLength of 30.
        Script(ScriptDirectories.Pose, "signal-rows.csv", [.. Enumerable.Repeat("0.2,0.25,0.3,0.2,0.25,0.3", 30)]);
        // It is saved disabled, so enabling it later in the test is the step that opens the
        // window's connection to the box.
        SignalSettings.Default.IsEnable = false;
        SignalSettings.Default.FileName = "signal-rows.csv";
        SignalSettings.Default.Save();
        using var motion = await emulator.ConnectAsync();
        // The platform starts from OFF before the window is created.
        await emulator.PlatformOffAsync(motion);
        var signal = CreateContainer(motion).Resolve<SignalViewModel>();
        try
        {
            Assert.Equal((30, true), (signal.CsvLength, signal.CanPlayFile));
            Assert.False(signal.CanSelectFile);
            signal.IsEnable = true;
            await WaitUntil(() => box.Connections == 1, what: "the window at the box");

            var played = false;
            // IsPlaying can rise and fall between polls, so the handler latches the fact that it
            // was seen true.
            signal.PropertyChanged += (_, e) => played |= e.PropertyName == nameof(signal.IsPlaying) && signal.IsPlaying;
            // Bit 0 of the report is input 1, which starts playing the file.
            box.Send(IOBox.InputReport(0b0001));
            await WaitUntil(() => played && !signal.IsPlaying, what: "the file played through");
            Assert.True(signal.DI1);
            // CsvIndex reads 0 again once the run is over.
            Assert.Equal(0, signal.CsvIndex);
            // The emulator's command word shows the rows arrived as actuator follow-up.
            Assert.Equal(eCommandWord.COMMAND_ActuatorFollowUp, emulator.Platform.CommandWord);

            signal.WriteCommand.Execute();
            // The raw JSON under JsonStorage.RootDirectory is parsed, so the stored key names are
            // checked directly.
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(JsonStorage.RootDirectory, SignalSettings.Default.StorageFileName)))!;
            Assert.Equal((true, "signal-rows.csv"), ((bool)saved["IsEnable"]!, (string?)saved["FileName"]));
        }
        finally
        {
            // Disables both the window and the stored setting so nothing tries to reach the
            // disposed box afterwards.
            signal.IsEnable = false;
            SignalSettings.Default.IsEnable = false;
            SignalSettings.Default.Save();
            ExternalIOSettings.Reset();
            await emulator.PlatformOffAsync(motion);
        }
    }

    [Fact]
    public void TheSignalScriptWindowOpensChecksAndSavesAScript()
    {
        var file = Path.Combine(_dir, "lights.txt");
        // The first line is a comment; times parse to hundredths of a second, so 00:00:01.00 gives
        // 100 and 00:00:02.50 gives 250, and the last field 1 or 0 gives true or false.
        File.WriteAllText(file, "// lights\n00:00:01.00,0,1\n00:00:02.50,3,0\n");
        // Without a file name there is nowhere to save.
        Assert.False(new SignalScriptViewModel().SaveCommand.CanExecute());
        // Setting FileName loads and parses the file, and the title is taken from the file name.
        var script = new SignalScriptViewModel { FileName = file };

        Assert.Equal("lights.txt", script.Title);
        Assert.Equal([(100, (byte)0, true), (250, (byte)3, false)], script.SignalScriptReader.SignalList!.Select(s => (s.Time, s.SignalIndex, s.OnOrClose)));
        // The line with signal index 4 is refused: the parsed list is cleared and the error
        // message ends with that index.
        script.ScriptContent += "00:00:03.00,4,1\n";
        Assert.Null(script.SignalScriptReader.SignalList);
        Assert.EndsWith(" 4", script.SignalScriptReader.SignalScriptFileErrorMessage);

        // Valid text makes the script savable again, and saving writes the text exactly as it
        // stands.
        script.ScriptContent = "00:00:03.00,2,1\n";
        script.SaveCommand.Execute();
        Assert.Equal("00:00:03.00,2,1\n", File.ReadAllText(file));
        Assert.Single(script.SignalScriptReader.SignalList!);
    }

    [Fact]
    public async Task TheLanguageIsSavedHandedToThePlatformAndRenamesTheOpenMotionCards()
    {
        // The metadata supplies the Chinese and English display names for the MaxPitch card.
        var controller = new ControllerFolder();
        controller.Put("ParasMeta.json", """{ "GeneralParas": { "MaxPitch": { "name": { "zh": "最大俯仰", "en": "Max pitch" } } } }""");
        using var motion = await emulator.ConnectAsync();
        var window = CreateContainer(motion).Resolve<SettingsWindowViewModel>();
        var applied = new List<string>();
        // Records each language code handed to the platform instead of applying it.
        CurrentPlatform.ChangeLanguage = applied.Add;
        try
        {
            window.Language.IsEnglish = true;
            window.Activate();
            await window.WaitPageReadyForCaptureAsync();
            var maxPitch = window.MotionSettings!.Pages[0].Fields.Single(f => f.JsonKey == "MaxPitch");
            Assert.Equal("Max pitch", maxPitch.DisplayName);
            var renamed = false;
            maxPitch.PropertyChanged += (_, e) => renamed |= e.PropertyName == nameof(maxPitch.DisplayName);
            // Cleared so that only the switches made below are recorded.
            applied.Clear();

            // Switching the language renames the open card in place, raises a DisplayName change
            // and saves chs to the main settings.
            window.Language.IsChinese = true;
            Assert.True(renamed);
            Assert.Equal("最大俯仰", maxPitch.DisplayName);
            Assert.False(window.Language.IsEnglish);
            var saved = new MainSettings();
            saved.Load();
            Assert.Equal("chs", saved.Lang);

            // Choosing the language already in use does nothing.
            window.Language.IsChinese = true;
            window.Language.IsEnglish = true;
            Assert.Equal(["chs", "en"], applied);
            Assert.Equal("en", LanguageSettingsViewModel.ResolveCurrentLang());
        }
        finally
        {
            // Restores the platform hook and the controller folder even when an assertion fails.
            CurrentPlatform.ChangeLanguage = null;
            controller.Dispose();
        }
    }

    [Fact]
    public void RrpSetsAreAddedOnceKeptInTheSettingsAndTheControllersSetIsTheCurrentOne()
    {
        // Cleared so that only the sets added here are counted.
        MainSettings.Default.RRPList.Clear();
        // ZAxisAngle appears as the third component of the controller's set, so that set's RRP[2]
        // is 5.
        using var motion = new MotionBase { ZAxisAngle = 5 };
        var rrp = CreateContainer(motion).Resolve<RRPSettingViewModel>();

        // The zero set is always there and cannot be removed; the controller's own set is current.
        Assert.Equal([(0f, false), (5f, true)], rrp.RRPList.Select(i => (i.RRP[2], i.CanRemove)));
        Assert.Same(rrp.RRPList[1], rrp.CurrentRRP);

        rrp.NewRRP = [1, 2, 3, 4, 5, 6];
        rrp.AddNew();
        var added = rrp.CurrentRRP;
        Assert.Equal([1f, 2, 3, 4, 5, 6], added.RRP);
        // This differs from the added set by 0.0004 in one component and is treated as the same
        // set: there is no new entry and the current set is unchanged.
        rrp.NewRRP = [1, 2, 3.0004f, 4, 5, 6];
        rrp.AddNew();
        Assert.Same(added, rrp.CurrentRRP);
        Assert.Equal(3, rrp.RRPList.Count);
        var saved = new MainSettings();
        saved.Load();
        // Only the set added by the user is stored; the zero set and the controller's set are not.
        Assert.Equal([1f, 2, 3, 4, 5, 6], Assert.Single(saved.RRPList));

        rrp.Remove(added);
        // Removing the current set falls back to the first entry, which is the zero set.
        Assert.Same(rrp.RRPList[0], rrp.CurrentRRP);
        saved.Load();
        Assert.Empty(saved.RRPList);
    }

    /// <summary>
    /// Closes any message box left open by a failed step, then deletes the recorded scripts and the
    /// temporary folder.
    /// </summary>
    public void Dispose()
    {
        CloseAllMessageBoxes();
        foreach (var script in _scripts) File.Delete(script);
        Directory.Delete(_dir, true);
    }
}
