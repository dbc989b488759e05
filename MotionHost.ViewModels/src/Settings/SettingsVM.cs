/*
 * Defines the signals an I/O setting can carry and a plain on/off holder serialized without change
 * notification.
 */
using MotionHost.Core;
using MotionHost.ViewModels.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MotionHost.ViewModels.Settings
{
    public enum IOSignals
    {
        None,
        Park
    }

    public class IOSetting
    {
        /// <summary>
        /// Unlike the view models, setting these raises no notification.
        /// </summary>
        public bool IsOn { get; set; } = false;
        public IOSignals Signal { get; set; } = IOSignals.None;
    }

}
