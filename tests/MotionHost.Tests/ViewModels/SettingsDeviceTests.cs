/*
 * Works the settings window's device pages against the emulated devices, with a temporary
 * controller folder and temp directory for each test. The SDO test checks that a wrong password
 * keeps the tab where it was and re-enables input only once the warning appears, then reads,
 * writes and reads back an entry. The prompt test runs the password prompt helper on its own. The
 * firmware test sends an image, exports a backup only once one exists, and checks that the start
 * is blocked while the platform rises. The device page test finds the turntable and checks that
 * one failing page does not stop the others from saving.
 */
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Modules.CinemaSeat.ViewModels;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Toasts;
using Prism.Ioc;
using Prism.Modularity;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The settings window's device pages: the SDO page behind its password, the firmware page and the
/// device page (turntable, IO, the MTC and cinema-seat module pages), against the emulated devices.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class SettingsDeviceTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own controller folder and
    /// temp directory, both released in Dispose.
    /// </summary>
    private readonly ControllerFolder _controller = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("device-settings-").FullName;

    [Fact]
    public async Task AWrongPasswordKeepsTheSdoPageShutAndTheSdoPageReadsAndWritesAnEntryOnTheController()
    {
        using var motion = await emulator.ConnectAsync();
        var container = CreateContainer(motion);
        container.Register<object, View>("PasswordInputView");
        var window = container.Resolve<SettingsWindowViewModel>();
        window.MessageBoxManager = MessageBoxManager.Default;
        // Starts on the device page so the test can see that choosing the SDO tab does not leave
        // it.
        window.SelectedIndex = SettingsWindowViewModel.PageDevice;

        // The tab is chosen: the window stays where it was and asks for the password.
        window.SelectedIndex = SettingsWindowViewModel.PageSdo;
        // The prompt is not open at once, so the test waits for the box before reading it.
        await WaitUntil(() => OpenMessageBoxes().Length == 1, what: "the password prompt");
        Assert.Equal(SettingsWindowViewModel.PageDevice, window.SelectedIndex);
        var prompt = OpenMessageBoxes().Single();
        Assert.Equal("LangResTitleAuthentication", prompt.Title);
        var input = (PasswordInputViewModel)((View)prompt.CustomizeContent!).DataContext!;
        input.Password = "not the password";
        prompt.Click("LangResOK");
        // Input is disabled while the password is checked and enabled again once the warning is
        // set.
        Assert.False(input.IsEnabled);
        await WaitUntil(() => prompt.WarningMessage == "LangResWrongPassword", what: "the wrong-password warning");
        Assert.True(input.IsEnabled);
        input.Password = "another try";
        // Typing again clears the warning.
        Assert.Equal("", prompt.WarningMessage);
        prompt.Click("LangResCancel");
        // Waiting for the page lets the cancelled prompt settle before checking that no SDO view
        // model was created.
        await window.WaitPageReadyForCaptureAsync();
        Assert.Null(window.Sdo);
        Assert.Equal(SettingsWindowViewModel.PageDevice, window.SelectedIndex);

        // What the gate lets through: the page over the controller's setting link.
        var sdo = container.Resolve<SDOViewModel>();
        // Write stays disabled until this address has been read.
        sdo.NodeID = 2;
        sdo.Index = "607F";
        sdo.SubIndexStr = "0";
        Assert.False(sdo.WriteCommand.CanExecute());
        sdo.ReadCommand.Execute();
        await WaitUntil(() => sdo.HasRead, what: "the read reply");
        Assert.Equal("43 60 7F 00 00 00 00 00", sdo.SdoResponses.Single().Data);
        sdo.DataIn = 0x0102;
        // Setting a value after a read enables write.
        Assert.True(sdo.WriteCommand.CanExecute());
        await sdo.WriteCommand.Execute();
        await WaitUntil(() => sdo.SdoResponses.Count == 1, what: "the write reply");
        Assert.Equal("60 60 7F 00 00 00 01 02", sdo.SdoResponses[0].Data);
        // After a write, write is disabled again until another read.
        Assert.False(sdo.WriteCommand.CanExecute());
        sdo.ReadCommand.Execute();
        await WaitUntil(() => sdo.SdoResponses.Count == 1, what: "the value read back");
        Assert.Equal("43 60 7F 00 00 00 01 02", sdo.SdoResponses[0].Data);
        Assert.True(sdo.WriteCommand.CanExecute());

        // Another address needs a read of its own; a sub-index that is not hex is refused.
        sdo.SubIndexStr = "1a";
        // The sub-index text is parsed as hex, so "1a" is 26.
        Assert.Equal(0x1a, sdo.SubIndex);
        // A new address needs its own read, so write is off again.
        Assert.False(sdo.WriteCommand.CanExecute());
        // Text that is not hex throws FormatException carrying the message key.
        Assert.Equal("LangResInvalidHexadecimalContent", Assert.Throws<FormatException>(() => sdo.SubIndexStr = "zz").Message);
    }

    [Fact]
    public async Task ThePasswordPromptAnswersYesOnlyForThePasswordItChecks()
    {
        // A bare MotionBase is enough, as this test uses no emulator link.
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        container.Register<object, View>("PasswordInputView");
        var ran = false;

        // The third argument is the action run on success, and the fourth decides which passwords
        // pass.
        var answer = PasswordPrompt.ShowAsync(container, MessageBoxManager.Default, () => ran = true, s => s == "right");
        var prompt = OpenMessageBoxes().Single();
        ((PasswordInputViewModel)((View)prompt.CustomizeContent!).DataContext!).Password = "right";
        prompt.Click("LangResOK");

        // The answer completes only after OK and the password check.
        Assert.Equal(MessageBoxResults.Yes, await answer);
        Assert.True(ran);
        Assert.Empty(OpenMessageBoxes());
    }

    [Fact]
    public async Task AFirmwareImageGoesToTheControllerAtRestOnlyAndItsBackupIsExported()
    {
        using var motion = await emulator.ConnectAsync();
        await emulator.PlatformOffAsync(motion);
        var firmware = CreateContainer(motion).Resolve<SettingsWindowViewModel>().Firmware;
        var image = new byte[3000];
        // A fixed seed gives the same 3000 bytes on every run.
        new Random(3).NextBytes(image);
        NextOpenFile = Path.Combine(_dir, "new.bin");
        File.WriteAllBytes(NextOpenFile, image);

        firmware.PickFirmwareFileCommand.Execute();
        Assert.Equal(NextOpenFile, firmware.FirmwareFile);
        // No blocked hint while the platform is off.
        Assert.Null(firmware.StartBlockedHint);
        await firmware.StartUpdateCommand.Execute();
        var box = OpenMessageBoxes().Single();
        Assert.Equal("LangResTransferCompletePleaseRestartYourDevice", box.Message);
        box.Click("LangResOK");
        // The controller folder receives the image as app.bin, byte for byte.
        Assert.Equal(image, File.ReadAllBytes(_controller.PathOf("app.bin")));

        // The controller has made no backup yet: said so, nothing written.
        NextSaveFile = Path.Combine(_dir, "backup.bin");
        firmware.PickBackupFirmwareFileCommand.Execute();
        await firmware.ExportCommand.Execute();
        box = OpenMessageBoxes().Single();
        // With no backup on the controller, the message is not a transfer failure, and no file is
        // written.
        Assert.DoesNotContain("LangResTransferFailed", box.Message);
        box.Click("LangResOK");
        Assert.False(File.Exists(NextSaveFile));
        // Putting the backup into the controller folder lets the second export succeed.
        File.WriteAllBytes(_controller.PathOf("app_backup.bin"), image);
        await firmware.ExportCommand.Execute();
        box = OpenMessageBoxes().Single();
        Assert.Equal("LangResFirmwareBackupExportedSuccessfully", box.Title);
        box.Click("LangResOK");
        Assert.Equal(image, File.ReadAllBytes(NextSaveFile));

        // A platform on its way up takes no firmware.
        motion.PowerUp();
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        motion.Neutral();
        // Neutral from PoweredUp passes through Ascending, where the block is checked.
        await WaitUntil(() => motion.StatusWord == eState.STATE_Ascending, what: "the rise");
        Assert.False(firmware.StartUpdateCommand.CanExecute());
        Assert.Equal("LangResStartBlockedNotStationary", firmware.StartBlockedHint);
        await emulator.PlatformOffAsync(motion);
    }

    [Fact]
    public async Task TheDevicePageFindsTheTurntableOpensTheModulePagesAndSavesEachPageOnItsOwn()
    {
        using var motion = new MotionBase();
        var container = CreateContainer(motion);
        // Registers both modules' types so the device page can resolve their settings view models.
        foreach (IModule module in new IModule[] { new MtcModule(), new CinemaSeatModule() })
            module.RegisterTypes(container);
        var window = container.Resolve<SettingsWindowViewModel>();
        window.MessageBoxManager = MessageBoxManager.Default;
        window.ToastManager = new ToastManager();
        var device = window.Device;
        var input6 = IOSettings.Default.InputSetting6.IsOn;
        try
        {
            // The page holds the very instances the container resolves.
            Assert.Same(container.Resolve<MtcSettingsViewModel>(), device.Mtc);
            Assert.Same(container.Resolve<CinemaSeatSettingsViewModel>(), device.CinemaSeat);

            // The search finds the emulated turntable and the page picks it.
            var turntable = device.Turntable;
            // Read under the Ui lock, with 6_000 passed as the wait limit.
            await WaitUntil(() => { lock (Ui) return turntable.DeviceSelector.SelectedDeviceConnectionInfo is not null; }, 6_000, "the turntable found");
            Assert.Equal(DeviceTypes.Turntable, turntable.DeviceSelector.SelectedDeviceConnectionInfo!.DeviceType);
            turntable.TempIsEnabled = true;
            window.DeviceSaveCommand.Execute();
            Assert.Empty(OpenMessageBoxes());
            Assert.Equal("LangResSuccessToSaveSettings", window.ToastManager.Toasts.Single().Text);
            var saved = new TurntableSettings();
            saved.Load();
            // A fresh TurntableSettings loaded from storage shows what was saved: enabled, with
            // the emulated turntable's address.
            Assert.Equal((true, "127.0.0.2"), (saved.IsEnabled, saved.MotionBaseIP));
            await WaitUntil(() => TurntableClient.Default.IsConnected, what: "the turntable link");

            // A page that cannot be saved is named; the others are saved all the same.
            MotionHost.ViewModels.CrossPlatform.CurrentPlatform.GetResource = key => key == "LangResMsgFailedToSaveSettings" ? "{pages}" : key;
            // A three-part host that makes the ExternalIO page fail to save.
            device.ExternalIO.TempServerHost = "10.0.0";
            device.OnboardIO.IOSettingViewModels[5].IsOn = !IOSettings.Default.InputSetting6.IsOn;
            window.DeviceSaveCommand.Execute();
            var failed = OpenMessageBoxes().Single();
            Assert.Equal(("LangResFailedToSaveSettings", "LangResExternalIO"), (failed.Title, failed.Message));
            // The onboard IO change is saved even though ExternalIO failed.
            Assert.Equal(device.OnboardIO.IOSettingViewModels[5].IsOn, IOSettings.Default.InputSetting6.IsOn);
        }
        finally
        {
            // Turns the turntable link and saved setting off and restores input 6, since these
            // Default settings outlive this test.
            TurntableClient.Default.IsEnable = false;
            TurntableSettings.Default.IsEnabled = false;
            TurntableSettings.Default.Save();
            IOSettings.Default.InputSetting6.IsOn = input6;
            IOSettings.Default.Save();
        }
    }

    public void Dispose()
    {
        // Clears the file dialog answers so no later test picks up this test's paths.
        NextOpenFile = NextSaveFile = null;
        CloseAllMessageBoxes();
        _controller.Dispose();
        // The recursive delete also removes the image and backup files written here.
        Directory.Delete(_dir, true);
    }
}
