/*
 * Drives a sine motion test of six actuators. Each actuator's amplitude, frequency and phase can
 * be edited in bound collections, and on start these values are copied into one reused parameter
 * object that goes to MotionBase. Start requires a connected, idle, unfrozen platform that
 * StartAvailability also allows for the neutral target. Stop only requires the platform state
 * checks.
 */
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Ioc;
using MotionHost.Core;

namespace MotionHost.ViewModels;

public class SineActuatorViewModel : ViewModelBase
{
    public MotionBase MotionBase { get; }

    /// <summary>
    /// Each collection has one entry per actuator, indexes 0 to 5. SineStart reads exactly these
    /// six positions, so the collections must keep at least six items. With the defaults, every
    /// amplitude is 0.
    /// </summary>
    public ObservableCollection<float> Amp { get; } = new() { 0, 0, 0, 0, 0, 0 };
    public ObservableCollection<float> Freq { get; } = new() { 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f };
    public ObservableCollection<float> Phase { get; } = new() { 0, 0, 0, 0, 0, 0 };

    public MotionStartAvailability StartAvailability { get; }

    /// <summary>
    /// One instance is reused for every start. Each start overwrites only entries 0 to 5 of Amp,
    /// Freq and Phase.
    /// </summary>
    private readonly CommandParameters _commandParameters = new();

    public SineActuatorViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        StartAvailability = new MotionStartAvailability(motionBase, MotionStartTarget.Neutral);
    }

    private DelegateCommand? _sineStartCommand;
    /// <summary>
    /// Created once; ObservesProperty re-evaluates the can-execute check whenever any of the four
    /// watched properties raises a change.
    /// </summary>
    public DelegateCommand SineStartCommand =>
        _sineStartCommand ??= new DelegateCommand(SineStart, () => MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false } && StartAvailability.IsAvailable)
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsSelfChecking)
            .ObservesProperty(() => MotionBase.IsFrozen)
            .ObservesProperty(() => StartAvailability.IsAvailable);

    private void SineStart()
    {
        _commandParameters.Amp[0] = Amp[0];
        _commandParameters.Amp[1] = Amp[1];
        _commandParameters.Amp[2] = Amp[2];
        _commandParameters.Amp[3] = Amp[3];
        _commandParameters.Amp[4] = Amp[4];
        _commandParameters.Amp[5] = Amp[5];

        _commandParameters.Freq[0] = Freq[0];
        _commandParameters.Freq[1] = Freq[1];
        _commandParameters.Freq[2] = Freq[2];
        _commandParameters.Freq[3] = Freq[3];
        _commandParameters.Freq[4] = Freq[4];
        _commandParameters.Freq[5] = Freq[5];

        _commandParameters.Phase[0] = Phase[0];
        _commandParameters.Phase[1] = Phase[1];
        _commandParameters.Phase[2] = Phase[2];
        _commandParameters.Phase[3] = Phase[3];
        _commandParameters.Phase[4] = Phase[4];
        _commandParameters.Phase[5] = Phase[5];

        MotionBase.ActuatorSineStart(_commandParameters);
    }

    private DelegateCommand? _sineStopCommand;
    /// <summary>
    /// Unlike start, stop ignores StartAvailability, so it stays enabled whenever the platform is
    /// connected, not self-checking and not frozen.
    /// </summary>
    public DelegateCommand SineStopCommand =>
        _sineStopCommand ??= new DelegateCommand(SineStop, () => MotionBase is { IsConnected: true, IsSelfChecking: false, IsFrozen: false })
            .ObservesProperty(() => MotionBase.IsConnected)
            .ObservesProperty(() => MotionBase.IsSelfChecking)
            .ObservesProperty(() => MotionBase.IsFrozen);

    private void SineStop()
    {
        MotionBase.ActuatorSineStop();
    }
}
