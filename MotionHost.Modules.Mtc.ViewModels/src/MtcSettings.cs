using MotionHost.ViewModels.Settings;

namespace MotionHost.Modules.Mtc.ViewModels
{
    public class MtcSettings : JsonStorage
    {
        private static MtcSettings _default;
        public static MtcSettings Default
        {
            // 读盘放到首访，而不是写死在构造函数里。
            get { return _default ?? (_default = CreateLoaded<MtcSettings>()); }
        }

        public MtcSettings()
        {
            StorageFileName = "MtcSettings.json";
        }

        /// <summary>Whether MTC clock following is enabled. Only changed/persisted via the settings OK button.</summary>
        public bool IsEnabled { get; set; } = false;

        /// <summary>Last selected MIDI input device name. Empty means "no device selected"; reopened on next start.</summary>
        public string SelectedDeviceName { get; set; } = null;
    }
}
