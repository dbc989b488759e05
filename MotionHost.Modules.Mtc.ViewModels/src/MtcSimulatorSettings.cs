using MotionHost.ViewModels.Settings;

namespace MotionHost.Modules.Mtc.ViewModels
{
    public class MtcSimulatorSettings : JsonStorage
    {
        private static MtcSimulatorSettings _default;
        public static MtcSimulatorSettings Default
        {
            // 此处不读盘；MtcModule.RegisterTypes 在注册 PlaybackPositionSource 之前显式调用 Load()。
            get { return _default ?? (_default = new MtcSimulatorSettings()); }
        }

        public MtcSimulatorSettings()
        {
            StorageFileName = "MtcSimulatorSettings.json";
        }

        /// <summary>Whether the user's chosen position source is the simulator (true) or real MTC input (false). Persisted independently from the MTC IsEnabled setting.</summary>
        public bool IsEnabledAsSource { get; set; } = false;
    }
}
