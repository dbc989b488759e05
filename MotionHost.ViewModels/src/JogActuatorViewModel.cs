/*
 * Lets a user jog individual actuators of a motion base, using six editable velocities held in
 * Velocity. Each press command copies all six velocities into one reused parameter object and
 * forwards it together with the integer command parameter. The release commands take no parameter
 * and only report which direction ended. All four commands share one guard: a connected base that
 * is running and is neither self-checking nor frozen. Each command re-queries the guard when any
 * of those four properties changes. CanJog exposes the same test and is re-raised on every
 * property change of the base.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using Prism.Commands;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MotionHost.Cueing;

namespace MotionHost.ViewModels
{
    public class JogActuatorViewModel : ViewModelBase
    {
        public MotionBase MotionBase { get; }

        /// <summary>
        /// The six entries are read by index 0 to 5 at each press. Edits made in the UI between
        /// presses take effect on the next press.
        /// </summary>
        public ObservableCollection<float> Velocity { get; } = new() {10,10,10,10,10,10};

        /// <summary>
        /// A single instance is overwritten on every press, so it only ever holds the most recent
        /// press's velocities.
        /// </summary>
        private readonly CommandParameters _commandParameters = new();

        public JogActuatorViewModel(MotionBase motionBase)
        {
            this.MotionBase = motionBase;
            motionBase.PropertyChanged+=MotionBase_PropertyChanged;
            // Seeds every entry to a tenth of MaxStrokeVel; for example, 50 gives 5 for each. This
            // happens only at construction, so a base that connects later keeps the defaults of
            // 10.
            if (motionBase.IsConnected)
            {
                for (var i = 0; i < Velocity.Count; i++)
                {
                    Velocity[i] = motionBase.MaxStrokeVel * 0.1f;
                }
            }
        }

        /// <summary>
        /// Any property change on the base raises CanJog, whatever the property's name, so bindings
        /// to it re-evaluate.
        /// </summary>
        private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CanJog));
        }

        private DelegateCommand<int?> _actuatorJogPositiveDownCommand;
        public DelegateCommand<int?> ActuatorJogPositiveDownCommand =>
            _actuatorJogPositiveDownCommand ??= new DelegateCommand<int?>(ActuatorJogPositiveDown, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        /// <summary>
        /// A null parameter does nothing. Otherwise all six velocities are copied regardless of the
        /// integer passed, so the base always receives the full set.
        /// </summary>
        private void ActuatorJogPositiveDown(int? p)
        {
            if (p==null)
            {
                return;
            }
            _commandParameters.Vel[0] = Velocity[0];
            _commandParameters.Vel[1] = Velocity[1];
            _commandParameters.Vel[2] = Velocity[2];
            _commandParameters.Vel[3] = Velocity[3];
            _commandParameters.Vel[4] = Velocity[4];
            _commandParameters.Vel[5] = Velocity[5];

            MotionBase.ActuatorJogPositiveDown(p.Value, _commandParameters);
        }

        private DelegateCommand _actuatorJogPositiveUpCommand;

        public DelegateCommand ActuatorJogPositiveUpCommand =>
            _actuatorJogPositiveUpCommand ??= new DelegateCommand(ActuatorJogPositiveUp, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        /// <summary>
        /// Takes no parameter, so the release call carries neither an index nor velocities.
        /// </summary>
        private void ActuatorJogPositiveUp()
        {
            MotionBase.ActuatorJogPositiveUp();
        }

        private DelegateCommand<int?> _actuatorJogNegativeDownCommand;

        public DelegateCommand<int?> ActuatorJogNegativeDownCommand =>
            _actuatorJogNegativeDownCommand ??= new DelegateCommand<int?>(ActuatorJogNegativeDown, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        private void ActuatorJogNegativeDown(int? p)
        {
            if (p==null)
            {
                return;
            }
            _commandParameters.Vel[0] = Velocity[0];
            _commandParameters.Vel[1] = Velocity[1];
            _commandParameters.Vel[2] = Velocity[2];
            _commandParameters.Vel[3] = Velocity[3];
            _commandParameters.Vel[4] = Velocity[4];
            _commandParameters.Vel[5] = Velocity[5];
            MotionBase.ActuatorJogNegativeDown(p.Value, _commandParameters);
        }

        private DelegateCommand _actuatorJogNegativeUpCommand;
        public DelegateCommand ActuatorJogNegativeUpCommand =>
            _actuatorJogNegativeUpCommand ??= new DelegateCommand(ActuatorJogNegativeUp, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        private void ActuatorJogNegativeUp()
        {
            MotionBase.ActuatorJogNegativeUp();
        }

        public bool CanJog => CanJogInner();

        /// <summary>
        /// This overload matches the guard signature of DelegateCommand&lt;int?&gt;. It ignores the
        /// parameter, so every command applies the same test.
        /// </summary>
        private bool CanJogInner(int? p)
        {
            return CanJogInner();
        }

        /// <summary>
        /// A null base fails the test through the null-conditional. StatusWord must equal
        /// STATE_Running exactly, and any other state blocks jogging.
        /// </summary>
        private bool CanJogInner()
        {
            var motionBase = MotionBase;
            return motionBase?.IsConnected is true && motionBase.IsSelfChecking is false
                && motionBase.IsFrozen is false
                && motionBase.StatusWord == eState.STATE_Running;
        }
    }
}
