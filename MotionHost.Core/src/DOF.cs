/*
 * Holds one entry's identifier, demand value, actual value, velocity, acceleration and validity
 * flag as bindable properties. Each setter returns early when the new value equals the stored one,
 * and otherwise stores it and calls OnPropertyChanged from ViewModelBase with the property name,
 * so listeners only hear about real changes.
 */
using System;

namespace MotionHost.Core
{
    public class DOF : ViewModelBase
    {
        /// <summary>
        /// Starts as an empty string, so ID reads non-null until a caller assigns null.
        /// </summary>
        private string _id = "";
        private float _demandValue;
        private float _actualVelocity;
        private float _actualAccelerated;
        private float _actualValue;
        private bool _isActualValueValid;

        public string ID
        {
            get => _id;
            set
            {
                // Ordinal comparison is exact and case-sensitive, so changing "x" to "X" still
                // raises a notification.
                if (string.Equals(_id, value, StringComparison.Ordinal))
                    return;

                _id = value;
                OnPropertyChanged(nameof(ID));
            }
        }

        public float DemandValue
        {
            get => _demandValue;
            set
            {
                // Exact float comparison: a NaN never equals the stored value, so assigning NaN
                // notifies every time, while -0.0 over 0.0 counts as equal and is ignored.
                if (_demandValue == value)
                    return;

                _demandValue = value;
                OnPropertyChanged(nameof(DemandValue));
            }
        }

        public float ActualVelocity
        {
            get => _actualVelocity;
            set
            {
                if (_actualVelocity == value)
                    return;

                _actualVelocity = value;
                OnPropertyChanged(nameof(ActualVelocity));
            }
        }

        public float ActualAccelerated
        {
            get => _actualAccelerated;
            set
            {
                if (_actualAccelerated == value)
                    return;

                _actualAccelerated = value;
                OnPropertyChanged(nameof(ActualAccelerated));
            }
        }

        public float ActualValue
        {
            get => _actualValue;
            set
            {
                if (_actualValue == value)
                    return;

                _actualValue = value;
                OnPropertyChanged(nameof(ActualValue));
            }
        }

        /// <summary>
        /// Kept separately from ActualValue; nothing in this class sets or clears it when the value
        /// changes.
        /// </summary>
        public bool IsActualValueValid
        {
            get => _isActualValueValid;
            set
            {
                if (_isActualValueValid == value)
                    return;

                _isActualValueValid = value;
                OnPropertyChanged(nameof(IsActualValueValid));
            }
        }
    }
}
