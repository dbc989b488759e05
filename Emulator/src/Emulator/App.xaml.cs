using System.IO;
using System.Windows;
using Emulator.Parameters;
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;
using Serilog;
using ValteNo.CommonModule;

namespace Emulator;

/// <summary>
/// Logs to %AppData%/Torlalin/Emulator/Logs, loads the settings files, applies the saved
/// language, starts the parameter TFTP server and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Serves the parameter files on BaseIp:10069 for the life of the program.
    /// </summary>
    internal ParametersTftpServer? ParametersTftpServer { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Its own folder: the logger prunes every file of it beyond its size limit.
        FileLoggerV2.LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "Emulator", "Logs");
        FileLoggerV2.Init();

        foreach (var settings in new JsonStorage[]
                 {
                     IPAddressSettings.Default, HardwareSettings.Default, GeneralParasSettings.Default, HomePulseSettings.Default,
                     InfoSettings.Default, LicenseSettings.Default, TurntableIPAddressSettings.Default,
                     TurntableGeneralParasSettings.Default, TurntableHardwareSettings.Default, TurntableInfoSettings.Default,
                     EmulatorSettings.Default,
                 })
        {
            settings.Load();
        }

        // The texts of MotionHost.Core, of the shared settings pages and the emulator's own come
        // from the language dictionaries.
        ResourcesProvider.GetResource = TryFindResource;
        MotionHost.ViewModels.CrossPlatform.CurrentPlatform.GetResource = TryFindResource;
        LanguageChanger.ChangeLanguage(LanguageChanger.ResolveLang());

        ParametersTftpServer = new ParametersTftpServer();
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ParametersTftpServer?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
