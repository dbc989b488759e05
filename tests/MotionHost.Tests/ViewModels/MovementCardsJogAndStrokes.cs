/*
 * Drives the axis jog, actuator jog and stroke-percent view models against the emulated platform,
 * checking both the frames sent and the resulting axes or strokes. The jog test goes from neutral
 * to Running and jogs two axes. It then returns through neutral to Running before jogging one
 * actuator, since each change of motion kind needs that round trip. The stroke test powers the
 * platform up from off and uses the sliders to enter follow-up.
 */
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The jog cards (six axes, six actuators) and the strokes-percent card against the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsJogAndStrokes(EmulatorHost emulator)
{
    [Fact]
    public async Task TheJogButtonsMoveTheAxisOrActuatorWhileHeldAndOnlyWhileRunning()
    {
        using var motion = await ConnectAsync(emulator);
        var container = CreateContainer(motion);
        var jog = container.Resolve<JogViewModel>();
        var jogActuator = container.Resolve<JogActuatorViewModel>();
        await ToNeutralAsync(emulator, motion);
        // At neutral, before Run, no jog button is enabled, for axes or for actuators.
        Assert.False(jog.CanJog || jog.JogPositiveDownCommand.CanExecute(0) || jogActuator.ActuatorJogNegativeDownCommand.CanExecute(2));

        // Pressed, the jog adds its speed (a tenth of the limit) each frame; released, it holds.
        await motion.RunAndWait();
        Assert.True(jog.CanJog && jog.JogPositiveDownCommand.CanExecute(0));
        jog.JogPositiveDownCommand.Execute(0);
        // Index 0 is roll and index 2 is yaw, matching the frame's Roll and Yaw fields checked
        // below.
        await WaitUntil(() => motion.DOFs[0].ActualValue > 1, what: "the roll jog");
        jog.JogPositiveUpCommand.Execute();
        var roll = await Holds(motion, () => motion.DOFs[0].ActualValue);
        jog.JogNegativeDownCommand.Execute(2);
        await WaitUntil(() => motion.DOFs[2].ActualValue < -1, what: "the yaw jog");
        jog.JogNegativeUpCommand.Execute();
        var yaw = await Holds(motion, () => motion.DOFs[2].ActualValue);
        var frame = emulator.Platform.H2M;
        Assert.Equal(eMessageID.DOF_CommandData, frame.MessageID);
        // The last frame must carry the held jog values within 0.01°, with pitch still at 0.
        Assert.Equal(new[] { roll, 0f, yaw }, new[] { frame.Roll, frame.Pitch, frame.Yaw }, (a, b) => MathF.Abs(a - b) < 0.01f);
        Assert.Equal(eSubState.DOF, motion.MotionState);

        // A new kind of motion needs Neutral, then Run.
        await ToRunningAsync(emulator, motion);
        // The neutral strokes are the reference both for the moved actuator and for the five that
        // must stay still.
        var neutral = NeutralStrokes(motion);
        Assert.True(jogActuator.CanJog);
        // The emulator's parameters carry no stroke speed, so the card's speeds start at 0: one is typed in.
        jogActuator.Velocity[2] = 20;
        jogActuator.ActuatorJogNegativeDownCommand.Execute(2);
        // A negative jog on index 2 shortens stroke 3; more than 2 below neutral proves it moved.
        await WaitUntil(() => motion.Actuators[2].Stroke < neutral[2] - 2, what: "stroke 3 to shorten");
        jogActuator.ActuatorJogNegativeUpCommand.Execute();
        await Holds(motion, () => motion.Actuators[2].Stroke);
        Assert.Equal(eSubState.ActuatorPos, motion.MotionState);
        // The frame's Var13 is expected below -2, in step with stroke 3 dropping more than 2 below
        // neutral.
        Assert.True(emulator.Platform.H2M.Var13 < -2);
        var after = Strokes(motion);
        // The other five strokes must stay within 0.05 of neutral.
        Assert.All(new[] { 0, 1, 3, 4, 5 }, i => Assert.Equal(neutral[i], after[i], 0.05f));
    }

    [Fact]
    public async Task TheStrokeSlidersTakeAPoweredPlatformIntoFollowUpAndSetEachStroke()
    {
        using var motion = await ConnectAsync(emulator);
        var strokes = CreateContainer(motion).Resolve<StrokesPercentViewModel>();
        await emulator.PlatformOffAsync(motion);
        motion.PowerUp();
        // Follow-up is entered here from PoweredUp, not from neutral.
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");

        // Each slider's change sends all six percents.
        float[] percents = [20, 25, 30, 35, 40, 45];
        for (var i = 0; i < 6; i++) strokes.Percent[i] = percents[i];
        // All six values are set first and Refresh is called once, so the frame checked next
        // carries all six together.
        strokes.Refresh();
        var frame = await Received(emulator, h => h.MessageID == eMessageID.ActuatorFollowUp_CommandData, "the stroke percents");
        Assert.Equal(eCommandWord.COMMAND_ActuatorFollowUp, frame.CommandWord);
        Assert.Equal(percents, new[] { frame.Var11, frame.Var12, frame.Var13, frame.Var14, frame.Var15, frame.Var16 });
        // A percent maps to percent / 100 × MaxStroke. For example, 20 % gives 0.2 × MaxStroke,
        // accepted within 0.05.
        await WaitUntil(() => Enumerable.Range(0, 6).All(i => MathF.Abs(motion.Actuators[i].Stroke - percents[i] / 100 * motion.MaxStroke) < 0.05f),
            what: "the follow-up strokes");
        Assert.Equal(eState.STATE_ActuatorFollowUp, motion.StatusWord);

        strokes.Percent[2] = 60;
        strokes.Refresh();
        await WaitUntil(() => MathF.Abs(motion.Actuators[2].Stroke - 0.6f * motion.MaxStroke) < 0.05f, what: "stroke 3 at 60 %");
        // Moving slider 3 leaves stroke 1 at its 20 %.
        Assert.Equal(0.2f * motion.MaxStroke, motion.Actuators[0].Stroke, 0.05f);
        // Powers off so the next test starts from off.
        await emulator.PlatformOffAsync(motion);
    }
}
