using MotionHost.Core;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.Script;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using Prism.Ioc;
using Prism.Modularity;

namespace MotionHost.Modules.Mtc.ViewModels
{
    public class MtcModule : Prism.Modularity.IModule
    {
        public void RegisterTypes(IContainerRegistry r)
        {
            // Points the container at the same instance as MidiService.Default, so code that uses
            // Default directly and code that is injected share one device and clock.
            r.RegisterSingleton<MidiService>(() => MidiService.Default);
            r.RegisterSingleton<MtcSettingsViewModel>();
            r.RegisterSingleton<MtcStatusViewModel>();
            r.RegisterSingleton<MtcPositionSource>();
            r.RegisterSingleton<SimulatedPositionSource>();

            // Get the current active playback position source from MtcSimulatorSettings.
            // At the point of registration, Sync storage hasn't Load yet). So we'll Load it first, then IsEnabledAsSource value is correct.
            MtcSimulatorSettings.Default.Load();
            // The flag is read once at first resolve, and the singleton keeps that choice for the
            // rest of the process.
            r.RegisterSingleton<IPlaybackPositionSource>(c =>
                MtcSimulatorSettings.Default.IsEnabledAsSource
                    ? c.Resolve<SimulatedPositionSource>()
                    : c.Resolve<MtcPositionSource>());
            // OnInitialized 故意不调用 MidiService.Default.Apply()：
            // 构造函数里已经跑过一次 ApplyInternal（看 MidiService ctor）。
            // 再跑一次只会关掉又重开 MIDI 输入设备。
        }

        public void OnInitialized(IContainerProvider c)
        {
            SettingsResetReport.Note(MtcSettings.Default, "MtcSettings.json");
        }
    }
}
