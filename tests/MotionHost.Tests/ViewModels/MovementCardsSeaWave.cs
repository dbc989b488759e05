/*
 * Runs the sea-wave card against the emulated platform through a start, a stop, a takeover by a
 * direct move and a timed run. The resource lookup is replaced so the wave status header formats
 * into fields separated by bars. FillPlatformSlots runs in finally whatever the outcome.
 */
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The sea-wave card against the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsSeaWave(EmulatorHost emulator)
{
    [Fact]
    public async Task ASeaStateDrivesAWaveMotionUntilStoppedOrTakenOverByAnotherCommand()
    {
        using var motion = await ConnectAsync(emulator);
        var sea = CreateContainer(motion).Resolve<SeaWaveViewModel>();
        // Every other key resolves to itself, so text in the assertions reads as the keys.
        CurrentPlatform.GetResource = key => key == "LangResWaveStatusHeader" ? "{0}|{1}|{2}" : key;
        try
        {
            await ToRunningAsync(emulator, motion);
            // Ten sea states with codes 0 to 9, with code 4 picked at the start.
            Assert.Equal(Enumerable.Range(0, 10), sea.SeaStates.Select(s => s.Code));
            Assert.Equal(4, sea.SelectSeaState.Code);
            sea.SelectSeaState = sea.SeaStates[3];
            sea.WaveHeadingDeg = 45;

            // The card takes the platform to neutral, then streams one pose a status frame.
            await sea.SeaWaveStartCommand.Execute();
            Assert.True(sea.IsPlaying);
            Assert.False(sea.SeaWaveStartCommand.CanExecute());
            // With the stub header, the status begins with sea state 3's name key and two figures,
            // then a line break.
            Assert.StartsWith($"LangResSeaState3|{0.875}|{4.5}\n", sea.WaveStatus);
            var first = await Received(emulator, h => h.MessageID == eMessageID.DOF_CommandData, "the wave poses");
            await WaitUntil(() => motion.MotionState == eSubState.DOF && Pose(motion).Any(v => MathF.Abs(v) > 0.5f), what: "the wave motion");
            // A higher sequence count on the latest frame shows poses keep coming after the first.
            Assert.True(emulator.Platform.H2M.SequenceCount > first.SequenceCount);

            // Stop ends the stream and takes the platform back to neutral.
            await sea.SeaWaveStopCommand.Execute();
            Assert.False(sea.IsPlaying);
            Assert.Equal(eState.STATE_Neutral, motion.StatusWord);
            // The last frame sent is a Neutral command.
            Assert.Equal(eCommandWord.COMMAND_Neutral, emulator.Platform.H2M.CommandWord);

            // Another sender's command ends the stream instead of competing with it.
            await sea.SeaWaveStartCommand.Execute();
            Assert.True(sea.IsPlaying);
            await Received(emulator, h => h.MessageID == eMessageID.DOF_CommandData, "the wave poses");
            // Sends roll 1 on each poll until the card stops streaming, so the other command keeps
            // arriving until the stream gives way.
            await WaitUntil(() =>
            {
                if (!sea.IsPlaying) return true;
                motion.Move(1, 0, 0, 0, 0, 0);
                return false;
            }, what: "the stream to give way");
            // Afterwards the direct move's pose stands.
            await PoseReached(motion, [1, 0, 0, 0, 0, 0]);

            // A set duration ends the stream by itself.
            sea.WaveDurationSec = 0.5;
            await sea.SeaWaveStartCommand.Execute();
            Assert.True(sea.IsPlaying);
            await WaitUntil(() => !sea.IsPlaying, what: "the wave to end after its duration");
        }
        finally
        {
            FillPlatformSlots();
        }
    }
}
