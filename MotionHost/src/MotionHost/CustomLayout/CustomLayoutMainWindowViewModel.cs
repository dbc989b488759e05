/*
 * Backs the custom-layout window's bindings: the shell and desktop view models, a title built from
 * the injected version and a localized mode name, and a checkbox command that flips the layout
 * mode.
 */
using MotionHost.Core;
using MotionHost.ViewModels;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Tools;
using Prism.Commands;
using Prism.Events;
using System;

namespace MotionHost.CustomLayout;

/// <summary>
/// 配置模式壳 MainWindow 的 ViewModel(CustomLayoutMainWindow 唯一 DataContext)。
/// </summary>
public class CustomLayoutMainWindowViewModel : ViewModelBase
{
    private readonly Version _version;

    public string Title
    {
        get
        {
            return $"Motion Host v{_version.Major}.{_version.Minor}.{_version.Build} - {CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCustomLayoutModeName") as string}";
        }
    }

    /// <summary>布局壳的 ViewModel</summary>
    public CustomLayoutShellViewModel CustomLayoutShell { get; }

    /// <summary>复用的桌面主界面 ViewModel</summary>
    public DesktopMainViewModel Desktop { get; }

    public CustomLayoutMainWindowViewModel(
        CustomLayoutShellViewModel customLayoutShell,
        Version version,
        DesktopMainViewModel desktop,
        IEventAggregator ea)
    {
        CustomLayoutShell = customLayoutShell;
        Desktop = desktop;
        _version = version;

        // A language change only raises PropertyChanged for Title, so bindings re-read the
        // localized name.
        ea.GetEvent<LanguageChangedEvent>().Subscribe(_ => OnPropertyChanged(nameof(Title)));
    }

    /// <summary>标题栏 配置模式 复选框绑定</summary>
    public bool IsCustomLayoutModeEnabled => MainSettings.Default.UseCustomLayoutMode;

    private DelegateCommand? _toggleLayoutModeCommand;

    /// <summary>标题栏 配置模式 复选框命令(切换布局模式)</summary>
    public DelegateCommand ToggleLayoutModeCommand => _toggleLayoutModeCommand ??= new DelegateCommand(ToggleLayoutMode);

    /// <summary>
    /// IsCustomLayoutModeEnabled reads the setting on each get, so raising its change after Toggle
    /// makes the checkbox show whatever the setting now holds.
    /// </summary>
    private void ToggleLayoutMode()
    {
        LayoutModeToggle.Toggle();
        OnPropertyChanged(nameof(IsCustomLayoutModeEnabled));
    }
}
