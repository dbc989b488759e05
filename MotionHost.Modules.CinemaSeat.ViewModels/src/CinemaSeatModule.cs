/*
 * Registers the shared seat client, the interlock and the view models as container singletons. On
 * initialization it applies the saved enable flag, notes whether settings were reset and adds the
 * interlock to MotionBase.
 */
using MotionHost.Core;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Toasts;
using Prism.Ioc;
using Prism.Modularity;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

public class CinemaSeatModule : IModule
{
    public void RegisterTypes(IContainerRegistry r)
    {
        // Maps the singleton to CinemaSeatClient.Default, so code using either one gets the same
        // client.
        r.RegisterSingleton<CinemaSeatClient>(() => CinemaSeatClient.Default);
        r.RegisterSingleton<CinemaSeatWindowViewModel>();
        r.RegisterSingleton<CinemaSeatStatusViewModel>();
        r.RegisterSingleton<CinemaSeatSettingsViewModel>();
        r.RegisterSingleton<CinemaSeatSimulatorViewModel>();
        r.RegisterSingleton<CinemaSeatInterlock>();
    }

    public void OnInitialized(IContainerProvider c)
    {
        // 根据持久化设置初始化模块的启用状态
        c.Resolve<CinemaSeatClient>().IsEnable = CinemaSeatSettings.Default.IsEnabled;

        // 检查并记录设置是否被重置
        SettingsResetReport.Note(CinemaSeatSettings.Default, "CinemaSeatSettings.json");

        // 把影院凳状态作为额外联锁接入运动管线：模块使能且离线/异常时阻断所有轴，解除后自动复位恢复控制。
        c.Resolve<MotionBase>().AddInterlock(c.Resolve<CinemaSeatInterlock>());
    }
}
