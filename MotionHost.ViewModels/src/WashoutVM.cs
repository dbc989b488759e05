/*
 * Holds fourteen float tuning values as change-notifying properties, each serialized by
 * Newtonsoft.Json under a key identical to its C# name. Every setter returns early when the new
 * value equals the stored one, and otherwise stores it and then calls OnPropertyChanged. The
 * properties are independent, and the class sets no order among them.
 */
using MotionHost.Core;
using Newtonsoft.Json;

namespace MotionHost.ViewModels
{
    public class WashoutVM : ViewModelBase
    {


        /// <summary>
        /// Each backing field starts at 0f until a setter or deserialization assigns it.
        /// </summary>
        private float kp_acc_x_;

        [JsonProperty(PropertyName = "kp_acc_x")]
        public float kp_acc_x
        {
            get { return kp_acc_x_; }
            set
            {
                // The comparison is exact, so 0.1f replaced by 0.10000001f counts as a change and
                // notifies.
                if (kp_acc_x_ == value)
                    return;
                kp_acc_x_ = value;
                OnPropertyChanged();
            }
        }

        private float kp_acc_y_;

        /// <summary>
        /// The attribute pins the JSON key, so renaming the C# property keeps existing JSON
        /// readable.
        /// </summary>
        [JsonProperty(PropertyName = "kp_acc_y")]
        public float kp_acc_y
        {
            get { return kp_acc_y_; }
            set
            {
                if (kp_acc_y_ == value)
                    return;
                kp_acc_y_ = value;
                OnPropertyChanged();
            }
        }

        private float kp_acc_z_;

        [JsonProperty(PropertyName = "kp_acc_z")]
        public float kp_acc_z
        {
            get { return kp_acc_z_; }
            set
            {
                // NaN never equals itself, so assigning NaN stores it and notifies on every call.
                if (kp_acc_z_ == value)
                    return;
                kp_acc_z_ = value;
                OnPropertyChanged();
            }
        }

        private float hp_damp_acc_;

        [JsonProperty(PropertyName = "hp_damp_acc")]
        public float hp_damp_acc
        {
            get { return hp_damp_acc_; }
            set
            {
                // Since -0f == 0f, switching between the two zeros leaves the stored sign
                // unchanged and raises nothing.
                if (hp_damp_acc_ == value)
                    return;
                hp_damp_acc_ = value;
                OnPropertyChanged();
            }
        }

        private float hp_cutoff_acc_;

        [JsonProperty(PropertyName = "hp_cutoff_acc")]
        public float hp_cutoff_acc
        {
            get { return hp_cutoff_acc_; }
            set
            {
                // Newtonsoft.Json assigns through this setter, so loading a differing value raises
                // the notification too.
                if (hp_cutoff_acc_ == value)
                    return;
                hp_cutoff_acc_ = value;
                OnPropertyChanged();
            }
        }

        private float lp_damp_acc_;

        [JsonProperty(PropertyName = "lp_damp_acc")]
        public float lp_damp_acc
        {
            get { return lp_damp_acc_; }
            set
            {
                // The value is stored before notifying, so handlers that read the property see the
                // new value.
                if (lp_damp_acc_ == value)
                    return;
                lp_damp_acc_ = value;
                OnPropertyChanged();
            }
        }

        private float lp_cutoff_acc_;

        [JsonProperty(PropertyName = "lp_cutoff_acc")]
        public float lp_cutoff_acc
        {
            get { return lp_cutoff_acc_; }
            set
            {
                // No range check is made, so negative or infinite values are stored as given.
                if (lp_cutoff_acc_ == value)
                    return;
                lp_cutoff_acc_ = value;
                OnPropertyChanged();
            }
        }

        private float kp_tilt_;

        [JsonProperty(PropertyName = "kp_tilt")]
        public float kp_tilt
        {
            get { return kp_tilt_; }
            set
            {
                // A key missing from the JSON leaves this setter uncalled, so the field keeps its
                // current value.
                if (kp_tilt_ == value)
                    return;
                kp_tilt_ = value;
                OnPropertyChanged();
            }
        }

        private float angVel_max_;

        [JsonProperty(PropertyName = "angVel_max")]
        public float angVel_max
        {
            get { return angVel_max_; }
            set
            {
                // Assigning the current value again is a no-op, so repeated identical writes raise
                // nothing.
                if (angVel_max_ == value)
                    return;
                angVel_max_ = value;
                OnPropertyChanged();
            }
        }

        private float hp_damp_angVel_;

        [JsonProperty(PropertyName = "hp_damp_angVel")]
        public float hp_damp_angVel
        {
            get { return hp_damp_angVel_; }
            set
            {
                // Returning before the assignment keeps the field and its listeners in step.
                if (hp_damp_angVel_ == value)
                    return;
                hp_damp_angVel_ = value;
                OnPropertyChanged();
            }
        }

        private float hp_cutoff_angVel_;

        [JsonProperty(PropertyName = "hp_cutoff_angVel")]
        public float hp_cutoff_angVel
        {
            get { return hp_cutoff_angVel_; }
            set
            {
                // Like the other setters, it stores any float without clamping.
                if (hp_cutoff_angVel_ == value)
                    return;
                hp_cutoff_angVel_ = value;
                OnPropertyChanged();
            }
        }

        private float kp_ang_x_;

        [JsonProperty(PropertyName = "kp_ang_x")]
        public float kp_ang_x
        {
            get { return kp_ang_x_; }
            set
            {
                // This and the next two setters share one pattern, differing only in field and
                // key.
                if (kp_ang_x_ == value)
                    return;
                kp_ang_x_ = value;
                OnPropertyChanged();
            }
        }

        private float kp_ang_y_;

        [JsonProperty(PropertyName = "kp_ang_y")]
        public float kp_ang_y
        {
            get { return kp_ang_y_; }
            set
            {
                // Equal writes return early, so only a real change reaches OnPropertyChanged.
                if (kp_ang_y_ == value)
                    return;
                kp_ang_y_ = value;
                OnPropertyChanged();
            }
        }

        private float kp_ang_z_;

        [JsonProperty(PropertyName = "kp_ang_z")]
        public float kp_ang_z
        {
            get { return kp_ang_z_; }
            set
            {
                // Positive infinity equals itself, so assigning it twice notifies only once.
                if (kp_ang_z_ == value)
                    return;
                kp_ang_z_ = value;
                OnPropertyChanged();
            }
        }

    }
}
