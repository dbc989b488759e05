/*
 * Lets a user jog the motion base with six editable velocities held in Velocity. The first three
 * entries are scaled from the base's angular limit and the last three from its linear limit. Each
 * press command copies all six velocities into one reused parameter object and forwards it with
 * the integer command parameter. The release commands take no parameter. All four commands share
 * one guard (connected, running, not self-checking, not frozen), and CanJog mirrors it and is
 * re-raised on every property change of the base.
 */
using MotionHost.Core;
using MotionHost.Core.Enums;
using Prism.Commands;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MotionHost.Cueing;

namespace MotionHost.ViewModels
{
    public class JogViewModel : ViewModelBase
    {
        public MotionBase MotionBase { get; }

        /// <summary>
        /// The defaults of 1 for indices 0–2 and 5 for indices 3–5 remain whenever the base is not
        /// connected at construction.
        /// </summary>
        public ObservableCollection<float> Velocity { get; } = new() {1,1,1,5,5,5};

        private readonly CommandParameters _commandParameters = new();

        public JogViewModel(MotionBase motionBase)
        {
            MotionBase = motionBase;
            motionBase.PropertyChanged+=MotionBase_PropertyChanged;
            // Each entry starts at a tenth of its limit. For example, MaxAngVel 20 gives 2 for
            // indices 0–2, and MaxLinearVel 300 gives 30 for indices 3–5.
            if (MotionBase.IsConnected)
            {
                Velocity[0] = motionBase.MaxAngVel * 0.1f; 
                Velocity[1] = motionBase.MaxAngVel * 0.1f;
                Velocity[2] = motionBase.MaxAngVel * 0.1f;
                Velocity[3] = motionBase.MaxLinearVel * 0.1f;
                Velocity[4] = motionBase.MaxLinearVel * 0.1f;
                Velocity[5] = motionBase.MaxLinearVel * 0.1f;
            }
        }

        /// <summary>
        /// Any property change on the base, whatever its name, raises CanJog so bindings to it
        /// re-evaluate.
        /// </summary>
        private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CanJog));
        }

        private DelegateCommand<int?> _jogPositiveDownCommand;
        /// <summary>
        /// The guard also checks StatusWord, which this command observes along with the other
        /// guard properties, so a status change alone re-queries it.
        /// </summary>
        public DelegateCommand<int?> JogPositiveDownCommand =>
            _jogPositiveDownCommand ??= new DelegateCommand<int?>(JogPositiveDown, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        /// <summary>
        /// A null parameter does nothing. Otherwise the current six velocities are copied into the
        /// shared parameter object, overwriting the previous press's values, before the call is
        /// made.
        /// </summary>
        private void JogPositiveDown(int? p)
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

            MotionBase.JogPositiveDown(p.Value, _commandParameters);
        }

        private DelegateCommand _jogPositiveUpCommand;

        public DelegateCommand JogPositiveUpCommand =>
            _jogPositiveUpCommand ??= new DelegateCommand(JogPositiveUp, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        /// <summary>
        /// Takes no parameter, so the release call carries neither an index nor velocities.
        /// </summary>
        private void JogPositiveUp()
        {
            MotionBase.JogPositiveUp();
        }

        private DelegateCommand<int?> _jogNegativeDownCommand;

        public DelegateCommand<int?> JogNegativeDownCommand =>
            _jogNegativeDownCommand ??= new DelegateCommand<int?>(JogNegativeDown, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        private void JogNegativeDown(int? p)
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
            MotionBase.JogNegativeDown(p.Value, _commandParameters);
        }

        private DelegateCommand _jogNegativeUpCommand;
        public DelegateCommand JogNegativeUpCommand =>
            _jogNegativeUpCommand ??= new DelegateCommand(JogNegativeUp, CanJogInner)
                .ObservesProperty(() => MotionBase.IsConnected)
                .ObservesProperty(() => MotionBase.StatusWord)
                .ObservesProperty(() => MotionBase.IsSelfChecking)
                .ObservesProperty(()=>MotionBase.IsFrozen)
            ;

        private void JogNegativeUp()
        {
            MotionBase.JogNegativeUp();
        }


        public bool CanJog => CanJogInner();

        /// <summary>
        /// Adapts the parameterless guard to the signature of DelegateCommand&lt;int?&gt;; the
        /// parameter is ignored.
        /// </summary>
        private bool CanJogInner(int? p)
        {
            return CanJogInner();
        }

        /// <summary>
        /// A null base fails the test through the null-conditional. Any StatusWord other than
        /// STATE_Running blocks jogging.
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
