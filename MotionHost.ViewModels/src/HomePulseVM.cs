/*
 * Holds an array of floats as a single change-notifying property, serialized by Newtonsoft.Json
 * under the key "HomePulse".
 */
using MotionHost.Core;
using Newtonsoft.Json;
using System;

namespace MotionHost.ViewModels
{
    public class HomePulseVM : ViewModelBase
    {
        private float[] homePulse_;

        [JsonProperty(PropertyName = "HomePulse")]
        public float[] HomePulse
        {
            get { return homePulse_; }
            set
            {
                // Arrays compare by reference, so a new array with equal contents still notifies,
                // while changing elements in place never does.
                if (object.Equals(homePulse_, value))
                    return;

                homePulse_ = value;
                OnPropertyChanged();
            }
        }

    }
}
