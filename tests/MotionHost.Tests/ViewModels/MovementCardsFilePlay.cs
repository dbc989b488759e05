/*
 * Exercises the file-play card against the emulated platform in two ways. In the first, a pose
 * script written into the pose folder is listed, a stroke script is rejected, a script picked from
 * elsewhere is copied in, previewed as a plot and played through the shared script player. In the
 * second, a device-side file is started, paused, resumed and stopped by index. Both tests write
 * real files and remove them in finally blocks, so a failed assertion leaves no extra entries
 * behind. The emulator collection makes xUnit run these tests one at a time with the other users
 * of the shared emulator.
 */
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Tools;
using OxyPlot.Series;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The file-play card: scripts from the script folders played on the host, files played on the device.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsFilePlay(EmulatorHost emulator)
{
    /// <summary>
    /// Builds CSV lines: the title first, then one line per index from 0 to count - 1. For example,
    /// Rows("h", 3, i =&gt; $"{i}") gives ["h", "0", "1", "2"]. Only the data rows count toward the
    /// player's Length.
    /// </summary>
    private static string[] Rows(string title, int count, Func<int, string> row) => [title, .. Enumerable.Range(0, count).Select(row)];

    [Fact]
    public async Task APoseScriptFromThePoseFolderIsPickedPreviewedAndPlayedOnTheHost()
    {
        using var motion = await ConnectAsync(emulator);
        var filePlay = CreateContainer(motion).Resolve<FilePlayViewModel>();
        var player = filePlay.ScriptPlayer;
        // CreateDirectory does nothing if the pose folder already exists, so the test works on a
        // fresh or a used folder.
        Directory.CreateDirectory(ScriptDirectories.Pose);
        // Pitch rises 0 -> 1.98° over one second; the stroke script holds every stroke at 10 %.
        var pose = Path.Combine(ScriptDirectories.Pose, "pitch.csv");
        var stroke = Path.Combine(ScriptDirectories.Pose, "lift.csv");
        // i * 0.02f for i = 0..99 gives 0, 0.02 … 1.98, which is the value the preview's last
        // point is checked against.
        File.WriteAllLines(pose, Rows("Pitch,Roll,Yaw,Sway,Surge,Heave", 100, i => $"{i * 0.02f},0,0,0,0,0"));
        File.WriteAllLines(stroke, Rows("Stroke1,Stroke2,Stroke3,Stroke4,Stroke5,Stroke6", 100, _ => "10,10,10,10,10,10"));
        // The pick source sits in its own temp folder under the same name as the pose file, so
        // copying it in clashes with pitch.csv and must take the name pitch(1).csv.
        var picked = Path.Combine(Directory.CreateTempSubdirectory("pick-").FullName, "pitch.csv");
        File.Copy(pose, picked);
        try
        {
            // The list is read again each time the drop-down opens.
            filePlay.ReloadPoseScriptFilesList();
            // Subset rather than Equal, because the pose folder may also hold other scripts.
            Assert.Subset(filePlay.PoseScriptFilesList.Select(f => f.FileName).ToHashSet(), new HashSet<string> { "lift.csv", "pitch.csv" });

            // This card plays pose scripts only.
            filePlay.SelectedPoseScriptFile = filePlay.PoseScriptFilesList.Single(f => f.FileName == "lift.csv");
            // Selecting the stroke script raises exactly one box. It is clicked away so that later
            // OpenMessageBoxes().Single() calls see only their own box.
            var box = OpenMessageBoxes().Single();
            Assert.Equal("LangResStrokePercentScriptNotSupported", box.Message);
            box.Click("LangResOK");
            // The refused script leaves the player without a script, so preview has nothing to
            // show and stays disabled.
            Assert.Null(player.Script);
            Assert.False(filePlay.PreviewPoseScriptFileCommand.CanExecute());

            filePlay.SelectedPoseScriptFile = filePlay.PoseScriptFilesList.Single(f => f.FileName == "pitch.csv");
            Assert.Equal(pose, player.SourceFileName);

            // A script picked elsewhere is copied into the pose folder under a free name, and the copy is opened.
            NextOpenFile = picked;
            filePlay.PickPosScriptCommand.Execute();
            var copy = Path.Combine(ScriptDirectories.Pose, "pitch(1).csv");
            Assert.Equal(File.ReadAllLines(pose), File.ReadAllLines(copy));
            Assert.Equal("pitch(1).csv", filePlay.SelectedPoseScriptFile!.FileName);
            // The copy must be at the head of the reloaded list and be selected as that same
            // instance, not merely as an equal one.
            Assert.Same(filePlay.PoseScriptFilesList[0], filePlay.SelectedPoseScriptFile);
            // Length 100 matches the 100 data rows; the title line is not counted.
            Assert.Equal((copy, 100), (player.SourceFileName, player.Length));

            (ScriptViewerViewModel Viewer, string Name)? shown = null;
            // The viewer hook is replaced to capture what preview would show. It is reset in
            // finally so later tests get no stale capture.
            CurrentPlatform.ShowScriptViewer = (viewer, name) => shown = (viewer, name);
            Assert.True(filePlay.PreviewPoseScriptFileCommand.CanExecute());
            filePlay.PreviewPoseScriptFileCommand.Execute();
            Assert.Equal("pitch(1).csv", shown!.Value.Name);
            Assert.Equal("LangResPitch_Caps", shown.Value.Viewer.SeriesName[0]);
            var pitch = ((LineSeries)shown.Value.Viewer.PlotModel.Series[0]).Points;
            // Rounded to three places because summing float 0.02f steps lands only near 1.98.
            Assert.Equal((100, 1.98), (pitch.Count, Math.Round(pitch[^1].Y, 3)));

            // Played through the shared script player: the platform is run, then follows the frames.
            await ToNeutralAsync(emulator, motion);
            Assert.True(player.PlayCommand.CanExecute());
            await player.PlayCommand.Execute();
            Assert.True(player.IsPlaying);
            Assert.Equal(eState.STATE_Running, motion.StatusWord);
            await WaitUntil(() => !player.IsPlaying, what: "the end of the script");
            // The index ends one short of ScaledLength, on the last frame rather than past it.
            Assert.Equal(player.ScaledLength - 1, player.Index);
            Assert.Equal(eMessageID.DOF_CommandData, emulator.Platform.H2M.MessageID);
            // A range is asserted because the last frame seen and the platform's actual pitch need
            // not equal the script's final 1.98 exactly.
            Assert.InRange(emulator.Platform.H2M.Pitch, 1.4f, 2f);
            Assert.InRange(motion.DOFs[1].ActualValue, 1.4f, 2f);
        }
        finally
        {
            CurrentPlatform.ShowScriptViewer = null;
            // File.Delete does not throw for a missing file, so cleanup also works when the test
            // failed before the copy was made.
            foreach (var f in new[] { pose, stroke, Path.Combine(ScriptDirectories.Pose, "pitch(1).csv") }) File.Delete(f);
            // Removes the whole temp pick folder along with the file inside it.
            Directory.Delete(Path.GetDirectoryName(picked)!, recursive: true);
        }
    }

    [Fact]
    public async Task TheDeviceStartsPausesResumesAndStopsItsOwnPlaybackFile()
    {
        // Device file 7 (the card's index 6): 150 rows (1.5 s) that roll from 0 to 3°.
        var file = Path.Combine(global::Emulator.JsonStorage.DefaultStorageDirectory, "7.csv");
        // (i + 1) * 0.02f for i = 0..149 gives 0.02 … 3.0, so roll climbs 0.02° per row and never
        // passes 3°. This is why the stopped roll must stay below 2.9.
        File.WriteAllLines(file, Rows("roll,pitch,yaw,surge,sway,heave", 150, i => $"{(i + 1) * 0.02f},0,0,0,0,0"));
        try
        {
            // Connecting happens inside try so the device file is deleted even if the connection
            // fails.
            using var motion = await ConnectAsync(emulator);
            var filePlay = CreateContainer(motion).Resolve<FilePlayViewModel>();
            await ToNeutralAsync(emulator, motion);
            Assert.True(filePlay.AutonomousPlaybackStartCommand.CanExecute());
            Assert.False(filePlay.AutonomousPlaybackPauseCommand.CanExecute() || filePlay.AutonomousPlaybackStopCommand.CanExecute());

            // FileIndex is zero-based while the frame carries the one-based file id, so 6 selects
            // 7.csv and the start frame is checked for 7.
            filePlay.FileIndex = 6;
            filePlay.AutonomousPlaybackStartCommand.Execute();
            // SubCmd 1 marks the start frame. The test waits for it to arrive instead of assuming
            // when it is sent.
            var start = await Received(emulator, h => h.MessageID == eMessageID.Playback_CommandData && h.SubCmd == 1, "the playback start");
            Assert.Equal(7, start.PlaybackFileID);
            // Roll above 0.5° means about 25 rows (0.5 / 0.02) have played, so the pause captures
            // a value clearly off zero.
            await WaitUntil(() => motion.IsAutonomousPlaybackRunning && motion.DOFs[0].ActualValue > 0.5f, what: "playing");
            Assert.True(filePlay.AutonomousPlaybackPauseCommand.CanExecute() && filePlay.AutonomousPlaybackStopCommand.CanExecute());
            Assert.False(filePlay.AutonomousPlaybackStartCommand.CanExecute());

            filePlay.AutonomousPlaybackPauseCommand.Execute();
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_PAUSED, what: "paused");
            // The value Holds returns while paused becomes the baseline that the resumed roll must
            // pass.
            var paused = await Holds(motion, () => motion.DOFs[0].ActualValue);
            // While paused, start is offered again and acts as resume.
            Assert.True(filePlay.AutonomousPlaybackStartCommand.CanExecute());
            Assert.False(filePlay.AutonomousPlaybackPauseCommand.CanExecute());

            filePlay.AutonomousPlaybackStartCommand.Execute();
            // Resuming must continue from the pause point: a restart would begin at 0.02° and
            // could not exceed the paused value by 0.1°.
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_PLAYING && motion.DOFs[0].ActualValue > paused + 0.1f, what: "resumed");
            filePlay.AutonomousPlaybackStopCommand.Execute();
            await WaitUntil(() => motion.MotionState == eSubState.PLAYBACK_STOPPED, what: "stopped");
            Assert.False(filePlay.AutonomousPlaybackStopCommand.CanExecute() || filePlay.AutonomousPlaybackPauseCommand.CanExecute());
            // The stopped roll must lie past the resumed point and below 2.9°, which shows the
            // stop took effect before the file's 3° end.
            Assert.InRange(await Holds(motion, () => motion.DOFs[0].ActualValue), paused + 0.1f, 2.9f);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
