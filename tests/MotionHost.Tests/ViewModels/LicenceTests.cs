using MotionHost.Core;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using Prism.Ioc;
using ValteNo.CommonModule.Json;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>
/// The licence: request file, import, and the check at start. No key exists here and nothing is
/// signed, so no licence ever passes: every test runs behind the check.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public class LicenceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("licence-").FullName;

    /// <summary>The installed licence file as found (null: none), put back as it was after each test.</summary>
    private readonly byte[]? _licenceFound = File.Exists(LicenseLoader.CurrentLicenseFile) ? File.ReadAllBytes(LicenseLoader.CurrentLicenseFile) : null;

    [Fact]
    public async Task ARequestIsWrittenForThisDeviceAndAnImportedLicenceIsCheckedAtStart()
    {
        using var motion = new MotionBase();
        var licence = CreateContainer(motion).Resolve<LicenseViewModel>();
        // The program's start has made its settings folder, where the licence goes.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseLoader.CurrentLicenseFile)!);

        // Nothing ticked: no request.
        NextSaveFile = Path.Combine(_dir, "request.licr");
        licence.GenerateRequestFileCommand.Execute();
        OpenMessageBoxes().Single().Click("LangResOK");
        Assert.False(File.Exists(NextSaveFile));

        licence.UserName = "Test User";
        licence.ModuleLicenses.Single(m => m.Key == "Joystick").IsLicensed = true;
        licence.GenerateRequestFileCommand.Execute();
        Assert.Equal("LangResPleaseSendTheLicenseRequestFileToTheSupplier", OpenMessageBoxes().Single().Message);
        CloseAllMessageBoxes();
        var request = File.ReadAllText(NextSaveFile).FromJson<LicenseStatus>();
        Assert.Equal((DeviceId, "Test User"), (request.DeviceId, request.UserName));
        Assert.Equal(licence.ModuleLicenses.Select(m => (m.Key, m.IsLicensed)), request.ModuleLicenses.Select(m => (m.Key, m.IsLicensed)));

        // The supplier's answer, as a forger would make it: the request with a made-up signature.
        var answer = Path.Combine(_dir, "answer.lic");
        new LicenseFile { LicenseStatus = request, Signature = Convert.ToBase64String(new byte[256]) }.ToJsonFile(answer);
        Assert.False(licence.ImportCommand.CanExecute());
        NextOpenFile = answer;
        licence.PickFileCommand.Execute();
        Assert.True(licence.ImportCommand.CanExecute());
        licence.ImportCommand.Execute();
        Assert.Equal("LangResLicenseImported", OpenMessageBoxes().Single().Title);
        CloseAllMessageBoxes();
        Assert.Equal(File.ReadAllText(answer), File.ReadAllText(LicenseLoader.CurrentLicenseFile));

        await LicenseLoader.Start();
        await LicenseLoader.WhenReadyAsync();
        Assert.Null(LicenseStatus.Default);
    }

    [Fact]
    public void NoLicenceOrOneForAnotherDeviceLeavesAllModulesOutAndAMissingImportIsRefused()
    {
        if (File.Exists(LicenseLoader.CurrentLicenseFile)) File.Delete(LicenseLoader.CurrentLicenseFile);
        LicenseLoader.Load();
        Assert.Null(LicenseStatus.Default);

        // For another device: rejected, whatever it claims.
        var status = new LicenseStatus { DeviceId = "OTHER-DEVICE", ModuleLicenses = [new ModuleLicense("Joystick", "Joystick", true)] };
        new LicenseFile { LicenseStatus = status, Signature = "not base64" }.ToJsonFile(LicenseLoader.CurrentLicenseFile);
        var deviceIdReads = 0;
        MotionHost.ViewModels.CrossPlatform.CurrentPlatform.GetDeviceId = () => { deviceIdReads++; return DeviceId; };
        LicenseLoader.Load();
        Assert.Equal(1, deviceIdReads);
        Assert.Null(LicenseStatus.Default);

        // An import of a file that is not there says so and keeps the installed licence.
        using var motion = new MotionBase();
        var licence = CreateContainer(motion).Resolve<LicenseViewModel>();
        licence.LicenseFile = Path.Combine(_dir, "missing.lic");
        licence.ImportCommand.Execute();
        Assert.Equal("LangResFailedToImportLicense", OpenMessageBoxes().Single().Title);
        CloseAllMessageBoxes();
        Assert.True(File.Exists(LicenseLoader.CurrentLicenseFile));
    }

    public void Dispose()
    {
        NextOpenFile = NextSaveFile = null;
        Directory.Delete(_dir, true);
        if (_licenceFound is not null)
            File.WriteAllBytes(LicenseLoader.CurrentLicenseFile, _licenceFound);
        else if (File.Exists(LicenseLoader.CurrentLicenseFile))
            File.Delete(LicenseLoader.CurrentLicenseFile);
    }
}
