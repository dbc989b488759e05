/*
 * Tests the axis sine card, the actuator sine card and the step signal on the emulated platform.
 * The axis test checks the peak figures shown per axis and a refusal that sends nothing. It also
 * checks the neutral preparation step before a start from Running, and the start and stop frames.
 * The actuator test swings one stroke while the other five hold, then goes through neutral and Run
 * to reach a step pose.
 */
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The sine cards (six axes, six actuators) and the step signal against the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsSine(EmulatorHost emulator)
{
    [Fact]
    public async Task TheSineCardShowsEachAxisPeaksRefusesATooFastSineAndSwingsTheAxisUntilStopped()
    {
        using var motion = await ConnectAsync(emulator);
        var sine = CreateContainer(motion).Resolve<SineViewModel>();
        await ToRunningAsync(emulator, motion);

        // Pitch 4° at 0.5 Hz peaks at 2π·0.5·4 = 12.57 °/s and π·12.57 = 39.48 °/s².
        sine.Amp[1] = 4;
        sine.Freq[1] = 0.5f;
        // An axis with no amplitude shows 0 for both figures.
        Assert.Equal("LangResPitchVelocity 12.57  LangResPitchAccelerated 39.48", sine.Stats[1]);
        Assert.Equal("LangResRollVelocity 0  LangResRollAccelerated 0", sine.Stats[0]);

        // 2 Hz needs more than the platform's angular acceleration allows at 4°: refused, nothing sent.
        sine.Freq[1] = 2;
        // LastCommandId staying the same shows the refusal came before any frame was sent.
        var last = motion.LastCommandId;
        await sine.SineStartCommand.Execute();
        var box = OpenMessageBoxes().Single();
        Assert.Equal("LangResInvalidOperation", box.Title);
        box.Click("LangResOK");
        Assert.Equal(last, motion.LastCommandId);
        Assert.False(sine.IsRunning);

        // From Running the card first takes the platform to neutral, then starts the sine.
        sine.Freq[1] = 0.5f;
        var preparing = false;
        // Latches, so a preparing phase that has already ended by the time Execute returns is
        // still seen.
        sine.PropertyChanged += (_, e) => preparing |= e.PropertyName == nameof(SineViewModel.IsPreparing) && sine.IsPreparing;
        await sine.SineStartCommand.Execute();
        Assert.True(preparing);
        Assert.True(sine.IsRunning);
        var start = await Received(emulator, h => h.MessageID == eMessageID.Sine && h.SubCmd == 1, "the sine start");
        // Roll's amplitude is 0 in the frame because only pitch was set.
        Assert.Equal((eCommandWord.COMMAND_Run, 4f, 0.5f, 0f, 0.2f), (start.CommandWord, start.Pitch, start.Var12, start.Roll, start.Var11));
        await WaitUntil(() => motion.MotionState == eSubState.SINE_MOVING && MathF.Abs(motion.DOFs[1].ActualValue) > 0.3f, what: "the pitch sine");
        // Roll stays at 0 while pitch swings.
        Assert.Equal(0, motion.DOFs[0].ActualValue, 0.01f);

        sine.SineStopCommand.Execute();
        Assert.False(sine.IsRunning);
        await Received(emulator, h => h.MessageID == eMessageID.Sine && h.SubCmd == 0, "the sine stop");
    }

    [Fact]
    public async Task TheActuatorSineSwingsOnlyItsActuatorAndTheStepJumpsToItsPose()
    {
        using var motion = await ConnectAsync(emulator);
        var container = CreateContainer(motion);
        var sine = container.Resolve<SineActuatorViewModel>();
        var step = container.Resolve<StepSignalViewModel>();
        await ToRunningAsync(emulator, motion);
        var neutral = NeutralStrokes(motion);

        sine.Amp[0] = 20;
        sine.Freq[0] = 1;
        Assert.True(sine.SineStartCommand.CanExecute());
        // Not awaited; the test waits for the start frame instead.
        sine.SineStartCommand.Execute();
        var start = await Received(emulator, h => h.MessageID == eMessageID.ActuatorSine && h.SubCmd == 1, "the actuator sine start");
        // The frame carries stroke 1's amplitude 20 and frequency 1 as set on the card.
        Assert.Equal((20f, 1f, 0f, 0.2f), (start.Var11, start.Var21, start.Var12, start.Var22));
        // Moving more than 2 from neutral proves the swing, which a 20 amplitude leaves room for.
        await WaitUntil(() => motion.MotionState == eSubState.ACTUATOR_SINE_moving && MathF.Abs(motion.Actuators[0].Stroke - neutral[0]) > 2,
            what: "the stroke 1 sine");
        // Strokes 2 to 6 must stay within 0.05 of neutral.
        Assert.All(Enumerable.Range(1, 5), i => Assert.Equal(neutral[i], motion.Actuators[i].Stroke, 0.05f));
        sine.SineStopCommand.Execute();
        await Received(emulator, h => h.MessageID == eMessageID.ActuatorSine && h.SubCmd == 0, "the actuator sine stop");

        // The sine keeps its mode until the platform leaves Running: Neutral, then Run, as the buttons do.
        await ToRunningAsync(emulator, motion);
        step.Pos[0] = 2;
        step.Pos[5] = 30;
        Assert.True(step.StepSignalStartCommand.CanExecute());
        step.StepSignalStartCommand.Execute();
        HostToMotion frame = await Received(emulator, h => h.MessageID == eMessageID.DOF_CommandData, "the step");
        // Roll 2 and heave 30 arrive in one frame, with pitch 0.
        Assert.Equal((2f, 30f, 0f), (frame.Roll, frame.Heave, frame.Pitch));
        await PoseReached(motion, [2, 0, 0, 0, 0, 30]);
        // A step ends in plain DOF mode rather than a sine sub-state.
        Assert.Equal(eSubState.DOF, motion.MotionState);
    }
}
