/*
 * Reads every parameter file from the shared emulator over TFTP and checks each text against the
 * file in JsonStorage.DefaultStorageDirectory, which the test expects that emulator to serve. It
 * then writes a set of texts to a fresh DeviceCard and compares the card's files byte for byte.
 * EmulatorCollection gives the class the shared EmulatorHost.
 */
using System.Text;
using Emulator;
using MotionHost.Maintenance;
using MotionHost.Tests.Emulator;

namespace MotionHost.Tests.Maintenance;

[Collection(nameof(EmulatorCollection))]
public class SettingsTransferTests(EmulatorHost emulator)
{
    /// <summary>
    /// The order matches the texts array below, and the two must stay aligned index by index for
    /// the loop's comparison.
    /// </summary>
    private static readonly string[] Written = ["GeneralParas.json", "Hardware.json", "Model3D.json", "IPAddress.json", "Washout.json", "HomePulse.json", "License.json"];

    [Fact]
    public void TheParameterFilesAreReadFromTheDeviceAndWrittenToAnother()
    {
        var deviceDir = JsonStorage.DefaultStorageDirectory;
        string OnDevice(string file) => File.ReadAllText(Path.Combine(deviceDir, file));

        using var source = new MotionTFTPSettings("127.0.0.1", emulator.TftpPort);
        source.Read();

        Assert.Equal(OnDevice("GeneralParas.json"), source.GeneralParasText);
        Assert.Equal(OnDevice("Hardware.json"), source.HardwareText);
        Assert.Equal(OnDevice("IPAddress.json"), source.IPAddressText);
        Assert.Equal(OnDevice("Washout.json"), source.WashoutText);
        Assert.Equal(OnDevice("HomePulse.json"), source.HomePulseText);
        Assert.Equal(OnDevice("License.json"), source.LicenseText);
        Assert.Equal(OnDevice("Info.json"), source.InfoText);
        Assert.Equal(OnDevice("WarningCodes.json"), source.WarningCodesText);
        // Optional files the device lacks stay empty without failing the read.
        Assert.Equal("", source.Model3DText);
        Assert.Equal("", source.ParasMetaText);

        using var card = new DeviceCard();
        using var target = new MotionTFTPSettings("127.0.0.1", card.Port)
        {
            GeneralParasText = source.GeneralParasText, HardwareText = source.HardwareText, IPAddressText = source.IPAddressText,
            WashoutText = source.WashoutText, HomePulseText = source.HomePulseText, LicenseText = "{\"SN\":\"号-1\"}",
            Model3DText = MotionTFTPSettings.CreateDefaultModel3DText(),
        };
        // The license text carries non-ASCII characters, so the comparison also checks their UTF-8
        // bytes on the card.
        target.Write();

        string[] texts = [target.GeneralParasText, target.HardwareText, target.Model3DText, target.IPAddressText, target.WashoutText, target.HomePulseText, target.LicenseText];
        // Expected bytes are UTF-8 without a byte order mark, so a file starting with one fails
        // the comparison.
        for (var i = 0; i < Written.Length; i++)
            Assert.Equal(new UTF8Encoding(false).GetBytes(texts[i]), File.ReadAllBytes(card.PathOf(Written[i])));
    }
}
