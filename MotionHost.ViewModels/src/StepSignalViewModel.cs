/*
 * Copies six editable position values into a command-parameter object and passes it to the motion
 * base as a step start. The start command can run only while the base is connected and the Neutral
 * start availability reports available. It re-checks both whenever either property changes, and
 * the same parameter object is reused for every start.
 */
using MotionHost.Core;
using Prism.Commands;

namespace MotionHost.ViewModels;

public class StepSignalViewModel : ViewModelBase
{
    public MotionBase MotionBase { get; }
    /// <summary>
    /// StepSignalStart reads indices 0 to 5, so the collection must keep at least six items or the
    /// copy throws.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<float> Pos { get; } = [0, 0, 0, 0, 0, 0];
    private readonly CommandParameters _commandParameters = new();
    private DelegateCommand _stepSignalStartCommand;

    public StepSignalViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.Neutral);
    }

    public MotionStartAvailability StartAvailability { get; }

    /// <summary>
    /// The command is created lazily once; ObservesProperty re-queries CanExecute when either
    /// observed property raises a change.
    /// </summary>
    public DelegateCommand StepSignalStartCommand => _stepSignalStartCommand ??= new DelegateCommand(StepSignalStart, () => MotionBase.IsConnected && StartAvailability.IsAvailable)
        .ObservesProperty(() => MotionBase.IsConnected)
        .ObservesProperty(() => StartAvailability.IsAvailable);

    private void StepSignalStart()
    {
        _commandParameters.Pos[0] = Pos[0];
        _commandParameters.Pos[1] = Pos[1];
        _commandParameters.Pos[2] = Pos[2];
        _commandParameters.Pos[3] = Pos[3];
        _commandParameters.Pos[4] = Pos[4];
        _commandParameters.Pos[5] = Pos[5];
        MotionBase.StepStart(_commandParameters);
    }
}
