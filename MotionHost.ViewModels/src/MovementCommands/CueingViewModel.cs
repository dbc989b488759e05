/*
 * Holds one game's motion-cueing parameters as change-notifying properties for a bound editing
 * view: the mode, per-axis dead zones and clipping limits for acceleration and angle rate, gains,
 * filter damping and cutoff values, washout and the high-pass integrator order.
 * ReloadFromGameSettings pulls every value from a GameSettings object through the public setters,
 * so each value that changes raises its own notification and unchanged ones stay silent. The
 * integrator order is exposed both as an enum and as two boolean views that read from the same
 * field, so the three must be notified together. Nothing in this class writes edited values back
 * to GameSettings.
 */
using MotionHost.Core;
using MotionHost.Cueing;
using MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.ViewModels.MovementCommands
{
    /// <summary>
    /// View model that mirrors one game's cueing filter settings for display and editing; values
    /// enter through ReloadFromGameSettings and the per-field setters.
    /// </summary>
    public class CueingViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds default(CueingMode) until the first reload; only the private CueingMode setter
        /// writes it.
        /// </summary>
        private CueingMode _cueingMode;
        /// <summary>
        /// Copies every cueing value from the given settings, raising a change notification only
        /// for fields whose value differs. Both gameSettings and its CueingSetting must be
        /// non-null, and DeadZone and Clipping must hold at least six entries or indexing throws.
        /// </summary>
        public void ReloadFromGameSettings(GameSettings gameSettings)
        {
            // The arrays are read by position: indices 0 to 2 are the acceleration X, Y, Z values
            // and 3 to 5 the angle-rate X, Y, Z values. Reordering either array in the settings
            // would silently swap axes here.
            var cueingSetting = gameSettings.CueingSetting;
            // The mode is read from gameSettings itself, while every value below comes from its
            // CueingSetting.
            CueingMode = gameSettings.CueingMode;
            AccXDeadZone = cueingSetting.DeadZone[0];
            AccYDeadZone = cueingSetting.DeadZone[1];
            AccZDeadZone = cueingSetting.DeadZone[2];
            // Assignments run in order with no rollback, so if DeadZone has only three entries
            // this line throws after CueingMode and the three acceleration dead zones are already
            // updated and notified, leaving the view model partly reloaded.
            AngleRateXDeadZone = cueingSetting.DeadZone[3];
            AngleRateYDeadZone = cueingSetting.DeadZone[4];
            AngleRateZDeadZone = cueingSetting.DeadZone[5];
            // DeadZone is read completely before Clipping, so a Clipping array that is too short
            // fails only after all six dead zones have been applied.
            AccXClipping = cueingSetting.Clipping[0];
            AccYClipping = cueingSetting.Clipping[1];
            AccZClipping = cueingSetting.Clipping[2];
            AngleRateXClipping = cueingSetting.Clipping[3];
            AngleRateYClipping = cueingSetting.Clipping[4];
            AngleRateZClipping = cueingSetting.Clipping[5];
            // Each gain goes through its own setter, so a reload that changes only KpYaw raises a
            // single notification for KpYaw among these six.
            KpHeave = cueingSetting.KpHeave;
            KpSway = cueingSetting.KpSway;
            KpSurge = cueingSetting.KpSurge;
            KpPitch = cueingSetting.KpPitch;
            KpRoll = cueingSetting.KpRoll;
            KpYaw = cueingSetting.KpYaw;
            // Uses the enum setter, which also notifies both boolean views; if the value is
            // neither SecondOrder nor ThirdOrder, both views then read false.
            HighPassIntegratorOrder = cueingSetting.HighPassIntegratorOrder;
            HighPassDamping = cueingSetting.HighPassDamping;
            // The settings field has no "1" suffix but maps to HighPassCutoffFrequency1; its
            // second stage comes from HighPassCutoffFrequency2.
            HighPassCutoffFrequency1 = cueingSetting.HighPassCutoffFrequency;
            HighPassCutoffFrequency2 = cueingSetting.HighPassCutoffFrequency2;
            LowPassDamping = cueingSetting.LowPassDamping;
            LowPassCutoffFrequency = cueingSetting.LowPassCutoffFrequency;
            DirectAccLpCutoffFrequency = cueingSetting.DirectAccLpCutoffFrequency;
            KpSurgeToPitch = cueingSetting.KpSurgeToPitch;
            KpSwayToRoll = cueingSetting.KpSwayToRoll;
            CoefKpPitch = cueingSetting.CoefKpPitch;
            CoefKpRoll = cueingSetting.CoefKpRoll;
            MaxVel = cueingSetting.MaxVel;
            WashoutRate = cueingSetting.WashoutRate;
            AngleHighPassDamping = cueingSetting.AngleHighPassDamping;
            // A property added to this class must also be assigned here, or it keeps its previous
            // value when another game's settings are loaded.
            AngleHighPassCutoffFrequency = cueingSetting.AngleHighPassCutoffFrequency;
        }


        /// <summary>
        /// Only CueingMode itself is notified on change; no other property in this class depends on
        /// it.
        /// </summary>
        public CueingMode CueingMode
        {
            get { return _cueingMode; }
            // Private setter, so the mode only changes through a reload from game settings and
            // cannot be edited through binding.
            private set
            {
                // Equality guard keeps a reload with unchanged values from raising redundant
                // notifications to bound controls.
                if (_cueingMode == value)
                    return;
                _cueingMode = value;
                // nameof keeps the notified name in step with the property if it is renamed.
                OnPropertyChanged(nameof(CueingMode));
            }
        }

        private float _accXDeadZone;
        /// <summary>
        /// Each float property below follows this shape: a backing field, an exact equality guard
        /// and a notification after the store. The setters do no range checking, so negative,
        /// infinite or NaN values are stored as given.
        /// </summary>
        public float AccXDeadZone
        {
            get { return _accXDeadZone; }
            set
            {
                // Exact float comparison: any bit-level difference, even a tiny one, raises a
                // notification, and NaN never equals itself so assigning NaN always notifies.
                if (_accXDeadZone == value)
                    return;
                _accXDeadZone = value;
                // The field is stored before notifying, so handlers that read the getter see the
                // new value.
                OnPropertyChanged(nameof(AccXDeadZone));
            }
        }
        private float _accYDeadZone;
        public float AccYDeadZone
        {
            get { return _accYDeadZone; }
            set
            {
                if (_accYDeadZone == value)
                    return;
                _accYDeadZone = value;
                OnPropertyChanged(nameof(AccYDeadZone));
            }
        }
        private float _accZDeadZone;
        public float AccZDeadZone
        {
            get { return _accZDeadZone; }
            set
            {
                if (_accZDeadZone == value)
                    return;
                _accZDeadZone = value;
                OnPropertyChanged(nameof(AccZDeadZone));
            }
        }
        /// <summary>
        /// Clipping is not checked against the matching dead zone, so a clipping value smaller than
        /// the dead zone is accepted.
        /// </summary>
        private float _accXClipping;
        public float AccXClipping
        {
            get { return _accXClipping; }
            set
            {
                if (_accXClipping == value)
                    return;
                _accXClipping = value;
                OnPropertyChanged(nameof(AccXClipping));
            }
        }
        private float _accYClipping;
        public float AccYClipping
        {
            get { return _accYClipping; }
            set
            {
                if (_accYClipping == value)
                    return;
                _accYClipping = value;
                OnPropertyChanged(nameof(AccYClipping));
            }
        }
        private float _accZClipping;
        public float AccZClipping
        {
            get { return _accZClipping; }
            set
            {
                if (_accZClipping == value)
                    return;
                _accZClipping = value;
                OnPropertyChanged(nameof(AccZClipping));
            }
        }

        private float _angleRateXDeadZone;
        public float AngleRateXDeadZone
        {
            get { return _angleRateXDeadZone; }
            set
            {
                if (_angleRateXDeadZone == value)
                    return;
                _angleRateXDeadZone = value;
                OnPropertyChanged(nameof(AngleRateXDeadZone));
            }
        }
        private float _angleRateYDeadZone;
        public float AngleRateYDeadZone
        {
            get { return _angleRateYDeadZone; }
            set
            {
                if (_angleRateYDeadZone == value)
                    return;
                _angleRateYDeadZone = value;
                OnPropertyChanged(nameof(AngleRateYDeadZone));
            }
        }
        private float _angleRateZDeadZone;
        public float AngleRateZDeadZone
        {
            get { return _angleRateZDeadZone; }
            set
            {
                if (_angleRateZDeadZone == value)
                    return;
                _angleRateZDeadZone = value;
                OnPropertyChanged(nameof(AngleRateZDeadZone));
            }
        }
        private float _angleRateXClipping;
        public float AngleRateXClipping
        {
            get { return _angleRateXClipping; }
            set
            {
                if (_angleRateXClipping == value)
                    return;
                _angleRateXClipping = value;
                OnPropertyChanged(nameof(AngleRateXClipping));
            }
        }
        private float _angleRateYClipping;
        public float AngleRateYClipping
        {
            get { return _angleRateYClipping; }
            set
            {
                if (_angleRateYClipping == value)
                    return;
                _angleRateYClipping = value;
                OnPropertyChanged(nameof(AngleRateYClipping));
            }
        }
        private float _angleRateZClipping;
        public float AngleRateZClipping
        {
            get { return _angleRateZClipping; }
            set
            {
                if (_angleRateZClipping == value)
                    return;
                _angleRateZClipping = value;
                OnPropertyChanged(nameof(AngleRateZClipping));
            }
        }

        /// <summary>
        /// Unlike CueingMode, the gains have public setters and can be edited directly through
        /// binding.
        /// </summary>
        private float _kpHeave;
        public float KpHeave
        {
            get { return _kpHeave; }
            set
            {
                if (_kpHeave == value)
                    return;
                _kpHeave = value;
                OnPropertyChanged(nameof(KpHeave));
            }
        }
        private float _kpSway;
        public float KpSway
        {
            get { return _kpSway; }
            set
            {
                if (_kpSway == value)
                    return;
                _kpSway = value;
                OnPropertyChanged(nameof(KpSway));
            }
        }
        private float _kpSurge;
        public float KpSurge
        {
            get { return _kpSurge; }
            set
            {
                if (_kpSurge == value)
                    return;
                _kpSurge = value;
                OnPropertyChanged(nameof(KpSurge));
            }
        }
        private float _kpPitch;
        public float KpPitch
        {
            get { return _kpPitch; }
            set
            {
                if (_kpPitch == value)
                    return;
                _kpPitch = value;
                OnPropertyChanged(nameof(KpPitch));
            }
        }
        private float _kpRoll;
        public float KpRoll
        {
            get { return _kpRoll; }
            set
            {
                if (_kpRoll == value)
                    return;
                _kpRoll = value;
                OnPropertyChanged(nameof(KpRoll));
            }
        }
        private float _kpYaw;
        public float KpYaw
        {
            get { return _kpYaw; }
            set
            {
                if (_kpYaw == value)
                    return;
                _kpYaw = value;
                OnPropertyChanged(nameof(KpYaw));
            }
        }

        /// <summary>
        /// Radio-button style view of HighPassIntegratorOrder. Setting true selects second order;
        /// setting false does nothing to the order, so unchecking is only reached by checking the
        /// other option.
        /// </summary>
        public bool IsSecondOrderIntegrator
        {
            // Computed each time from the enum field, so it has no state of its own that could
            // drift from HighPassIntegratorOrder.
            get { return HighPassIntegratorOrder == HighPassIntegratorOrder.SecondOrder; }
            set
            {
                // The guard compares against the derived value, so setting true while the order is
                // already SecondOrder returns without any notification.
                if (IsSecondOrderIntegrator == value)
                    return;
                // Worked case: with the order at ThirdOrder, setting true assigns SecondOrder,
                // whose setter raises all three notifications, and then the line below raises
                // IsSecondOrderIntegrator a second time.
                if (value)
                    HighPassIntegratorOrder = HighPassIntegratorOrder.SecondOrder;
                // Raised even when value is false and the order stayed the same, which lets the
                // bound control re-read the unchanged state.
                OnPropertyChanged(nameof(IsSecondOrderIntegrator));
            }
        }
        /// <summary>
        /// Companion to IsSecondOrderIntegrator for third order; the same rule applies, where false
        /// leaves the order unchanged.
        /// </summary>
        public bool IsThirdOrderIntegrator
        {
            get { return HighPassIntegratorOrder == HighPassIntegratorOrder.ThirdOrder; }
            set
            {
                // With the order at SecondOrder, setting false here returns at once because the
                // derived value is already false.
                if (IsThirdOrderIntegrator == value)
                    return;
                if (value)
                    HighPassIntegratorOrder = HighPassIntegratorOrder.ThirdOrder;
                // With the order at ThirdOrder, setting false reaches this line without assigning
                // anything, so the order stays ThirdOrder and only this notification fires.
                OnPropertyChanged(nameof(IsThirdOrderIntegrator));
            }
        }
        /// <summary>
        /// Defaults to second order, so IsSecondOrderIntegrator reads true before any reload.
        /// </summary>
        private HighPassIntegratorOrder _highPassIntegratorSecond = HighPassIntegratorOrder.SecondOrder;
        public HighPassIntegratorOrder HighPassIntegratorOrder
        {
            // The backing field holds whichever order is current, not only second order.
            get { return _highPassIntegratorSecond; }
            set
            {
                // Both boolean views are derived from this value, so all three notifications must
                // be raised together whenever the order changes.
                if (_highPassIntegratorSecond != value)
                {
                    _highPassIntegratorSecond = value;
                    // The boolean views are notified before the enum, and the field is already
                    // updated, so each view's getter returns the new result.
                    OnPropertyChanged(nameof(IsSecondOrderIntegrator));
                    OnPropertyChanged(nameof(IsThirdOrderIntegrator));
                    OnPropertyChanged(nameof(HighPassIntegratorOrder));
                }
            }
        }

        private float _highPassDamping;
        public float HighPassDamping
        {
            get { return _highPassDamping; }
            set
            {
                if (_highPassDamping == value)
                    return;
                _highPassDamping = value;
                OnPropertyChanged(nameof(HighPassDamping));
            }
        }

        /// <summary>
        /// Reload fills this from the settings field without the numeric suffix.
        /// </summary>
        private float _highPassCutoffFrequency1;
        public float HighPassCutoffFrequency1
        {
            get { return _highPassCutoffFrequency1; }
            set
            {
                if (_highPassCutoffFrequency1 == value)
                    return;
                _highPassCutoffFrequency1 = value;
                OnPropertyChanged(nameof(HighPassCutoffFrequency1));
            }
        }
        /// <summary>
        /// Filled from the settings field HighPassCutoffFrequency2, independently of the first
        /// stage; no ordering between the two cutoffs is checked.
        /// </summary>
        private float _highPassCutoffFrequency2;
        public float HighPassCutoffFrequency2
        {
            get { return _highPassCutoffFrequency2; }
            set
            {
                if (_highPassCutoffFrequency2 == value)
                    return;
                _highPassCutoffFrequency2 = value;
                OnPropertyChanged(nameof(HighPassCutoffFrequency2));
            }
        }
        /// <summary>
        /// The surge-to-pitch and sway-to-roll gains are stored independently of KpPitch and
        /// KpRoll; changing one does not notify or change the others.
        /// </summary>
        private float _kpSurgeToPitch;
        public float KpSurgeToPitch
        {
            get { return _kpSurgeToPitch; }
            set
            {
                if (_kpSurgeToPitch == value)
                    return;
                _kpSurgeToPitch = value;
                OnPropertyChanged(nameof(KpSurgeToPitch));
            }
        }
        private float _kpSwayToRoll;
        public float KpSwayToRoll
        {
            get { return _kpSwayToRoll; }
            set
            {
                if (_kpSwayToRoll == value)
                    return;
                _kpSwayToRoll = value;
                OnPropertyChanged(nameof(KpSwayToRoll));
            }
        }
        private float _lowPassDamping;
        public float LowPassDamping
        {
            get { return _lowPassDamping; }
            set
            {
                if (_lowPassDamping == value)
                    return;
                _lowPassDamping = value;
                OnPropertyChanged(nameof(LowPassDamping));
            }
        }
        private float _lowPassCutoffFrequency;
        public float LowPassCutoffFrequency
        {
            get { return _lowPassCutoffFrequency; }
            set
            {
                if (_lowPassCutoffFrequency == value)
                    return;
                _lowPassCutoffFrequency = value;
                OnPropertyChanged(nameof(LowPassCutoffFrequency));
            }
        }

        private float _directAccLpCutoffFrequency;
        public float DirectAccLpCutoffFrequency
        {
            get { return _directAccLpCutoffFrequency; }
            set
            {
                if (_directAccLpCutoffFrequency == value)
                    return;
                _directAccLpCutoffFrequency = value;
                OnPropertyChanged(nameof(DirectAccLpCutoffFrequency));
            }
        }
        /// <summary>
        /// CoefKpPitch and CoefKpRoll are kept separately from KpPitch and KpRoll; no property here
        /// derives one from the other.
        /// </summary>
        private float _coefKpPitch;
        public float CoefKpPitch
        {
            get { return _coefKpPitch; }
            set
            {
                if (_coefKpPitch == value)
                    return;
                _coefKpPitch = value;
                OnPropertyChanged(nameof(CoefKpPitch));
            }
        }
        private float _coefKpRoll;
        public float CoefKpRoll
        {
            get { return _coefKpRoll; }
            set
            {
                if (_coefKpRoll == value)
                    return;
                _coefKpRoll = value;
                OnPropertyChanged(nameof(CoefKpRoll));
            }
        }
        /// <summary>
        /// Stored as given with no lower bound; zero or a negative value is accepted like any other
        /// float.
        /// </summary>
        private float _maxVel;
        public float MaxVel
        {
            get { return _maxVel; }
            set
            {
                if (_maxVel == value)
                    return;
                _maxVel = value;
                OnPropertyChanged(nameof(MaxVel));
            }
        }
        /// <summary>
        /// Set from CueingSetting.WashoutRate on reload and otherwise changed only through this
        /// setter.
        /// </summary>
        private float _washoutRate;
        public float WashoutRate
        {
            get { return _washoutRate; }
            set
            {
                if (_washoutRate == value)
                    return;
                _washoutRate = value;
                OnPropertyChanged(nameof(WashoutRate));
            }
        }

        private float _angleHighPassDamping;
        public float AngleHighPassDamping
        {
            get { return _angleHighPassDamping; }
            set
            {
                if (_angleHighPassDamping == value)
                    return;
                _angleHighPassDamping = value;
                OnPropertyChanged(nameof(AngleHighPassDamping));
            }
        }

        /// <summary>
        /// Last of the values copied by ReloadFromGameSettings, so during a reload its
        /// notification, if any, is raised after all the others.
        /// </summary>
        private float _angleHighPassCutoffFrequency;
        public float AngleHighPassCutoffFrequency
        {
            get { return _angleHighPassCutoffFrequency; }
            set
            {
                if (_angleHighPassCutoffFrequency == value)
                    return;
                _angleHighPassCutoffFrequency = value;
                OnPropertyChanged(nameof(AngleHighPassCutoffFrequency));
            }
        }
    }
}
