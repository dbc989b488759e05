using System;
using Prism.Events;

namespace MotionHost.ViewModels;

/// <summary>
/// 打开配置窗口的请求载荷.
/// </summary>
public sealed class ShowSettingsWindowRequest
{
    /// <summary>创建配置窗口视图模型的工厂.</summary>
    public required Func<SettingsWindowViewModel> CreateViewModel { get; init; }

    /// <summary>可选的目标页; null 保持视图模型的默认选中页.</summary>
    public int? Page { get; init; }
}

/// <summary>配置弹窗请求事件</summary>
public class ShowSettingsWindowEvent : PubSubEvent<ShowSettingsWindowRequest>;
