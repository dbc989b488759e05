/*
 * Drives the X-Plane cueing editor, which the game data page opens as a message box, and checks
 * three places its values reach: the game's settings object, the static cueing filter and the
 * settings file read back fresh. Apply changes the first two, Apply and Save changes the file too,
 * and Reset changes only the editor. The finally block puts the game's defaults back into the file
 * and the filter for later tests.
 */
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.Tests.GameData;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using Prism.Ioc;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

// The static cueing filter, which the namespace MotionHost.Cueing would otherwise shadow here.
using Cueing = global::MotionHost.Cueing.Cueing;
using HighPassIntegratorOrder = global::MotionHost.Cueing.HighPassIntegratorOrder;
using CueingMode = global::MotionHost.Cueing.CueingMode;

/// <summary>The cueing editor of a game's data page: its stored settings, the cueing filter and the settings file.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsCueing(EmulatorHost emulator)
{
    /// <summary>
    /// A new instance loaded from disk, so it shows what is in the file and not the shared
    /// in-memory settings.
    /// </summary>
    private static XPlaneSettings Stored()
    {
        var settings = new XPlaneSettings();
        settings.Load();
        return settings;
    }

    [Fact]
    public async Task TheCueingEditorShowsAGamesSettingsAppliesEditsToTheCueingAndSavesThem()
    {
        using var motion = await ConnectAsync(emulator);
        var gameData = GameDataHost.CreateContainer(motion).Resolve<GameDataViewModel>();
        var game = GameSourceXPlane.Default;
        // This is the same object the editor writes on Apply, as the later check on it shows.
        var setting = game.GameSettings.CueingSetting;
        // Declared outside the try so the finally block can reset through whichever box is open.
        // If no box opened, it stays null and nothing is reset.
        MessageBox.Shared.MessageBoxViewModel? box = null;
        try
        {
            gameData.SelectedGameSource = game;
            gameData.ShowCueingPanelCommand.Execute();
            box = OpenMessageBoxes().Single();
            Assert.Equal("LangResCueingParameters(X-Plane)", box.Title);
            // The box's custom content is a test View whose DataContext was set to the editor's
            // view model through the SetDataContext slot.
            var cueing = (CueingViewModel)((View)box.CustomizeContent!).DataContext!;
            // The editor shows DeadZone[3] as AngleRateXDeadZone and Clipping[2] as AccZClipping.
            Assert.Equal((CueingMode.Flight, setting.KpSurge, setting.HighPassCutoffFrequency, setting.DeadZone[3], setting.Clipping[2]),
                (cueing.CueingMode, cueing.KpSurge, cueing.HighPassCutoffFrequency1, cueing.AngleRateXDeadZone, cueing.AccZClipping));
            // Selecting the game has already loaded its KpSurge into the filter.
            Assert.Equal(setting.KpSurge, (float)Cueing.KpSurge);

            // Apply sets the cueing filter and the game's settings; only Apply and Save writes the file.
            (cueing.KpSurge, cueing.HighPassCutoffFrequency1, cueing.AngleRateXDeadZone) = (0.42f, 2.5f, 0.05f);
            cueing.IsThirdOrderIntegrator = true;
            box.Click("LangResApply");
            Assert.Equal((0.42f, 2.5f, 0.05f, HighPassIntegratorOrder.ThirdOrder),
                ((float)Cueing.KpSurge, (float)Cueing.HighPassCutoffFrequency1, Cueing.DeadZone[3], Cueing.HighPassIntegratorOrder));
            Assert.Equal((0.42f, HighPassIntegratorOrder.ThirdOrder), (setting.KpSurge, setting.HighPassIntegratorOrder));
            Assert.NotEqual(0.42f, Stored().CueingSetting.KpSurge);
            box.Click("LangResApplyAndSave");
            var stored = Stored().CueingSetting;
            Assert.Equal((0.42f, 2.5f, 0.05f, HighPassIntegratorOrder.ThirdOrder),
                (stored.KpSurge, stored.HighPassCutoffFrequency, stored.DeadZone[3], stored.HighPassIntegratorOrder));

            // Reset shows the game's defaults in the editor and applies nothing.
            box.Click("LangResReset");
            // A never-loaded instance holds the defaults that Reset is compared with.
            var defaults = new XPlaneSettings().CueingSetting;
            Assert.Equal((defaults.KpSurge, defaults.HighPassIntegratorOrder), (cueing.KpSurge, cueing.HighPassIntegratorOrder));
            Assert.Equal(0.42f, (float)Cueing.KpSurge);
            box.Click("LangResClose");
            Assert.Empty(OpenMessageBoxes());

            // Opened again, the editor shows what was saved.
            gameData.ShowCueingPanelCommand.Execute();
            box = OpenMessageBoxes().Single();
            cueing = (CueingViewModel)((View)box.CustomizeContent!).DataContext!;
            Assert.Equal(0.42f, cueing.KpSurge);
            Assert.True(cueing.IsThirdOrderIntegrator);
        }
        finally
        {
            // The game's defaults back in the file and the filter.
            box?.Click("LangResReset");
            // Reset followed by Apply and Save writes the defaults to both the file and the
            // filter.
            box?.Click("LangResApplyAndSave");
            GameDataHost.Leave(gameData);
        }
    }
}
