/*
 * Opens the status bar's manual command dialog and fills every frame field by reflection with a
 * distinct value. It sends the frame, checks that the emulator receives each field unchanged, then
 * resets the dialog and sends a power-up alone. The dialog's view model is taken from the message
 * box's custom content, and the test clicks the box's buttons by their text keys.
 */
using MotionHost.Core.DataStruct;
using MotionHost.Core.Enums;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using Prism.Ioc;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.MovementCards;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.ViewModels;

/// <summary>The manual command of the status bar: a frame built by hand, sent to the emulated platform.</summary>
[Collection(nameof(EmulatorCollection))]
public class MovementCardsManualCommand(EmulatorHost emulator)
{
    [Fact]
    public async Task AHandBuiltFrameReachesThePlatformAsTypedAndTheStatusBarShowsTheReply()
    {
        using var motion = await ConnectAsync(emulator);
        await emulator.PlatformOffAsync(motion);
        var statusBar = CreateContainer(motion).Resolve<StatusBarViewModel>();
        statusBar.ManualCommand.Execute();
        var box = OpenMessageBoxes().Single();
        var manual = (ManualCommandViewModel)((View)box.CustomizeContent!).DataContext!;

        // Every field typed with its own value; an Off command leaves the platform off. The frame's
        // length and number are the link's own.
        var fields = typeof(HostToMotion).GetFields()
            .Where(f => f.Name is not (nameof(HostToMotion.PacketLength) or nameof(HostToMotion.SequenceCount)))
            .Select(f => (Field: f, Property: typeof(ManualCommandViewModel).GetProperty(f.Name)!)).ToArray();
        foreach (var (field, property) in fields)
            property.SetValue(manual, Convert.ChangeType(Array.IndexOf(fields, (field, property)) + 10, property.PropertyType));
        manual.CommandWord = (ushort)eCommandWord.COMMAND_Off;
        box.Click("LangResSend");
        // Var36 holds a value unique to this frame, so matching on it picks the manual frame out
        // of other traffic.
        var frame = await Received(emulator, h => h.Var36 == manual.Var36, "the manual frame");
        // Both sides are converted to double so fields of different numeric types compare by
        // value.
        Assert.All(fields, f => Assert.Equal(Convert.ToDouble(f.Property.GetValue(manual)), Convert.ToDouble(f.Field.GetValue(frame))));
        // Length and sequence number are left out of the typed fields; the sent frame must carry
        // 128 and the link's last command id instead.
        Assert.Equal((128u, motion.LastCommandId), (frame.PacketLength, frame.SequenceCount));
        Assert.Equal(eState.STATE_OFF, motion.StatusWord);

        // Reset clears the fields; a power-up typed alone powers the platform up.
        box.Click("LangResReset");
        Assert.Equal((0u, 0f, 0f), (manual.MessageID, manual.Roll, manual.Var36));
        manual.CommandWord = (ushort)eCommandWord.COMMAND_PowerUp;
        var shown = 0;
        // Counts StatusTip change notifications to prove the status bar updated from the reply.
        statusBar.PropertyChanged += (_, e) => shown += e.PropertyName == nameof(StatusBarViewModel.StatusTip) ? 1 : 0;
        box.Click("LangResSend");
        await WaitUntil(() => motion.StatusWord == eState.STATE_PoweredUp, what: "PoweredUp");
        Assert.True(shown > 0);
        // The tip must end with the PoweredUp state's number in parentheses.
        Assert.EndsWith($"({(ushort)eState.STATE_PoweredUp})", statusBar.StatusTip);
        Assert.Equal("7", motion.ControlWordString);

        box.Click("LangResCancel");
        // Cancel closes the dialog, so no box is left open for later tests.
        Assert.Empty(OpenMessageBoxes());
        await emulator.PlatformOffAsync(motion);
    }
}
