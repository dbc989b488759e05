/*
 * Holds one string as a change-notifying property, serialized under the key "License"; setting the
 * value it already has raises no notification.
 */
using MotionHost.Core;
using Newtonsoft.Json;
using System;

namespace MotionHost.ViewModels
{
    public class LicenseVM : ViewModelBase
    {
        public LicenseVM()
        {
        }

        private string license_;

        [JsonProperty(PropertyName = "License")]
        public string License
        {
            get { return license_; }
            set
            {
                // The ordinal comparison is case-sensitive, so "abc" replacing "ABC" notifies;
                // null replacing null returns early.
                if (string.Equals(license_, value, StringComparison.Ordinal))
                    return;

                license_ = value;
                OnPropertyChanged();
            }
        }

    }
}
