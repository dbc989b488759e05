/*
 * Builds and tracks the dockable panes of the custom layout, which live in the Tools collection.
 * The constructor subscribes to language changes, registers one factory per ContentId and then
 * calls ShowDefaultSystemPanes, so every factory exists before any pane is built. EnsurePane is
 * the single place a pane is created on demand, and ShowPane and ShowDefaultSystemPanes build on
 * it or on the same factory table. ShowPane relies on the IsPaneInLayout and FloatPane delegates,
 * which are assigned from outside, to decide between bringing a pane forward and re-adding it.
 * Several factories tie a pane's IsVisible to the activation of its view or view model.
 */
#nullable enable
using MotionHost.Core;
using MotionHost.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MotionHost.Modules.CinemaSeat.ViewModels;
using MotionHost.Modules.Gamepad.ViewModels;
using MotionHost.Modules.GameData.ViewModels;
using MotionHost.Modules.Joystick.ViewModels;
using MotionHost.Modules.Mtc.ViewModels;
using MotionHost.Modules.TwinCAT.ViewModels;
using MotionHost.MovementCommands;
using MotionHost.MovementCommands.GameData;
using MotionHost.MovementCommands.GameData.GameRealtimePlotting;
using MotionHost.Tools;
using MotionHost.Tools.CinemaSeat;
using MotionHost.Tools.Joystick;
using MotionHost.ViewModels.Tools;
using MotionHost.ViewModels.MovementCommands;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation.Regions;
using Serilog;
using MotionHost.ViewModels.RecordPlay;

namespace MotionHost.CustomLayout;

/// <summary>自定义面板壳层 ViewModel，管理面板的创建与显示状态</summary>
public class CustomLayoutShellViewModel : ViewModelBase
{
    /// <summary>
    /// Kept for the lifetime of the shell because factories resolve view models from it whenever a
    /// pane is first created, which can be long after construction.
    /// </summary>
    private readonly IContainerProvider _container;
    private DOFsViewModel? _dofsViewModel;
    /// <summary>
    /// Built on first access, which happens when the DOFs factory runs, with IsActive already true;
    /// later accesses return the same instance instead of resolving a new one.
    /// </summary>
    private DOFsViewModel DofsViewModel => _dofsViewModel ??= new DOFsViewModel(_container.Resolve<MotionBase>()) { IsActive = true };
    private ActuatorsViewModel? _actuatorsViewModel;
    private ActuatorsViewModel ActuatorsViewModel => _actuatorsViewModel ??= new ActuatorsViewModel(_container.Resolve<MotionBase>()) { IsActive = true };
    private ExternalIOStatusViewModel? _externalIOStatusViewModel;
    /// <summary>
    /// Unlike the DOFs and Actuators view models, this one and the turntable one are constructed
    /// directly with no container dependencies.
    /// </summary>
    private ExternalIOStatusViewModel ExternalIOStatusViewModel => _externalIOStatusViewModel ??= new ExternalIOStatusViewModel();
    private TurntableStatusViewModel? _turntableStatusViewModel;
    private TurntableStatusViewModel TurntableStatusViewModel => _turntableStatusViewModel ??= new TurntableStatusViewModel();

    /// <summary>面板工厂注册表，key 是 ContentId</summary>
    private readonly Dictionary<string, Func<IContainerProvider, PaneViewModel>> _factories = new();

    /// <summary>所有已创建的面板</summary>
    public BatchableObservableCollection<PaneViewModel> Tools { get; } = new BatchableObservableCollection<PaneViewModel>();

    public CustomLayoutShellViewModel(IContainerProvider container)
    {
        // Assigned before the event subscription and factory registration below, since both use
        // it.
        _container = container;

        // 语言切换时刷新所有已实例化面板的 Title
        _container.Resolve<IEventAggregator>().GetEvent<LanguageChangedEvent>()
            .Subscribe(_ => RefreshPaneTitles());

        // === 注册所有可用面板工厂 ===
        RegisterFactory("MotionCompensation", c => new PaneViewModel
        {
            ContentId = "MotionCompensation",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMotionCompensation") as string ?? "Motion Compensation",
            Content = new MotionCompensationView { DataContext = c.Resolve<MotionHost.ViewModels.MotionCompensation.MotionCompensationViewModel>() }
        });
        // The view is captured in a local so the visibility handler below can call Activate and
        // Deactivate on the same instance that the pane hosts.
        RegisterFactory("Joystick", c =>
        {
            var view = new JoystickView { DataContext = c.Resolve<JoystickWindowViewModel>() };
            var pane = new PaneViewModel
            {
                ContentId = "Joystick",
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("Joystick") as string ?? "Joystick",
                Content = view
            };
            // 面板显示/隐藏时激活/停用视图
            pane.PropertyChanged += (_, e) =>
            {
                // Title or IsSelected changes also raise PropertyChanged and must not toggle the
                // view.
                if (e.PropertyName != nameof(PaneViewModel.IsVisible))
                {
                    return;
                }

                // The view is not activated at creation; the first Activate happens only when
                // IsVisible is later set to true, for example by ShowPane.
                if (pane.IsVisible)
                {
                    view.Activate();
                }
                else
                {
                    view.Deactivate();
                }
            };
            // 视图请求关闭时只隐藏面板
            view.CloseRequested += (_, _) => pane.IsVisible = false;
            // The close request sets IsVisible to false, which runs the handler above and
            // deactivates the view; the pane remains in Tools and can be shown again.
            return pane;
        });
        // The plotting view model is resolved once per pane creation and shared by the view and
        // the visibility handler.
        RegisterFactory("RealtimePlotting", c =>
        {
            var vm = c.Resolve<RealtimePlottingViewModel>();
            var pane = new PaneViewModel
            {
                ContentId = "RealtimePlotting",
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("RealtimePlotting") as string ?? "Realtime Plotting",
                Content = new RealtimePlottingView { DataContext = vm }
            };
            // Activated right away, so plotting runs even before anything sets the pane visible.
            vm.ViewActivated = true;
            // 面板显示/隐藏时同步激活状态，隐藏时清空数据
            pane.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PaneViewModel.IsVisible)) return;
                if (pane.IsVisible)
                {
                    vm.ViewActivated = true;
                }
                else
                {
                    // Data is cleared before deactivation, so showing the pane again starts with
                    // an empty plot.
                    vm.Clear();
                    vm.ViewActivated = false;
                }
            };
            return pane;
        });
        // Same visibility wiring as the realtime plotting pane, applied to the game data plotting
        // view model.
        RegisterFactory("GameRealtimePlotting", c =>
        {
            var vm = c.Resolve<GameRealtimePlottingViewModel>();
            var pane = new PaneViewModel
            {
                ContentId = "GameRealtimePlotting",
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResGameRealtimePlotting") as string ?? "Game Data Realtime Plotting",
                Content = new GameRealtimePlottingView { DataContext = vm }
            };
            vm.ViewActivated = true;
            pane.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PaneViewModel.IsVisible)) return;
                if (pane.IsVisible)
                {
                    vm.ViewActivated = true;
                }
                else
                {
                    vm.Clear();
                    vm.ViewActivated = false;
                }
            };
            return pane;
        });
        // No view model is resolved here; the content is an empty region host, and what appears
        // depends on what is navigated into the 3D view region.
        RegisterFactory("ThreeDView", _ => new PaneViewModel
        {
            ContentId = "ThreeDView",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResThreeDViewPane") as string ?? "3D View",
            Content = CreateRegionHost(NavigateAddresses.ThreeDViewRegion)
        });
        // This and the following form-style panes pin their view to the top with a 16-unit margin;
        // the view model comes from the container each time the factory runs.
        RegisterFactory("P2P", c => new PaneViewModel
        {
            ContentId = "P2P",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResP2PPane") as string ?? "PTP",
            Content = new P2PView
            {
                DataContext = c.Resolve<P2PViewModel>(),
                // 面板里垂直置顶
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("Sine", c => new PaneViewModel
        {
            ContentId = "Sine",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSinePane") as string ?? "Sine",
            Content = new SineView
            {
                DataContext = c.Resolve<SineViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("ReversingSequence", c => new PaneViewModel
        {
            ContentId = "ReversingSequence",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResReversingSequencePane") as string ?? "Reversing",
            Content = new ReversingSequenceView
            {
                DataContext = c.Resolve<ReversingSequenceViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("FilePlay", c => new PaneViewModel
        {
            ContentId = "FilePlay",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResFilePlayPane") as string ?? "File Play",
            Content = new FilePlayView
            {
                DataContext = c.Resolve<FilePlayViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("GameData", c => new PaneViewModel
        {
            ContentId = "GameData",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResGameDataPane") as string ?? "Game Data",
            Content = new GameDataView
            {
                DataContext = c.Resolve<GameDataViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("Gamepad", c => new PaneViewModel
        {
            ContentId = "Gamepad",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResGamepadPane") as string ?? "Gamepad",
            Content = new GamepadView
            {
                DataContext = c.Resolve<GamepadViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("SeaWave", c => new PaneViewModel
        {
            ContentId = "SeaWave",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSeaWavePane") as string ?? "Sea Wave",
            Content = new SeaWaveView
            {
                DataContext = c.Resolve<SeaWaveViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("Maintenance", c => new PaneViewModel
        {
            ContentId = "Maintenance",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMaintenancePane") as string ?? "Maintenance",
            Content = new MaintenanceView
            {
                DataContext = c.Resolve<MaintenanceViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("Jog", c => new PaneViewModel
        {
            ContentId = "Jog",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPoseJogPane") as string ?? "Pose Jog",
            Content = new JogView
            {
                DataContext = c.Resolve<JogViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("SineActuator", c => new PaneViewModel
        {
            ContentId = "SineActuator",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResSineActuatorPane") as string ?? "Actuator Sine",
            Content = new SineActuatorView
            {
                DataContext = c.Resolve<SineActuatorViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("JogActuator", c => new PaneViewModel
        {
            ContentId = "JogActuator",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResJogActuatorPane") as string ?? "Actuator Jog",
            Content = new JogActuatorView
            {
                DataContext = c.Resolve<JogActuatorViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        RegisterFactory("StepSignal", c => new PaneViewModel
        {
            ContentId = "StepSignal",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResStepSignalPane") as string ?? "Step Signal Test",
            Content = new StepSignalView
            {
                DataContext = c.Resolve<StepSignalViewModel>(),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16)
            }
        });
        // Uses the cached DofsViewModel rather than the container, so every DOFs pane built by
        // this shell shares one instance.
        RegisterFactory("DOFs", _ => new PaneViewModel
        {
            ContentId = "DOFs",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResDOFsPane") as string ?? "Pose",
            Content = new DOFsView { DataContext = DofsViewModel }
        });
        // Same caching as DOFs, through the ActuatorsViewModel property.
        RegisterFactory("Actuators", _ => new PaneViewModel
        {
            ContentId = "Actuators",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResActuatorsPane") as string ?? "Travel",
            Content = new ActuatorsView { DataContext = ActuatorsViewModel }
        });
        RegisterFactory("ExternalIOStatus", _ => new PaneViewModel
        {
            ContentId = "ExternalIOStatus",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResExternalIO") as string ?? "External IO",
            Content = new ExternalIOStatusView { DataContext = ExternalIOStatusViewModel }
        });
        RegisterFactory("Turntable", _ => new PaneViewModel
        {
            ContentId = "Turntable",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResTurntable") as string ?? "Turntable",
            Content = new TurntableStatusView { DataContext = TurntableStatusViewModel }
        });
        // No alignment or margin is set, so this view and the command buttons view fill the pane.
        RegisterFactory("Mtc", c => new PaneViewModel
        {
            ContentId = "Mtc",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResMtcPane") as string ?? "MTC",
            Content = new MtcStatusView
            {
                DataContext = c.Resolve<MtcStatusViewModel>()
            }
        });
        RegisterFactory("CommandButtons", c => new PaneViewModel
        {
            ContentId = "CommandButtons",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResCommandButtonsPane") as string ?? "Commands",
            Content = new CommandButtonsView
            {
                DataContext = c.Resolve<CommandButtonsViewModel>()
            }
        });
        // Another region host, for the print region.
        RegisterFactory("Print", _ => new PaneViewModel
        {
            ContentId = "Print",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResPrintPane") as string ?? "Print",
            Content = CreateRegionHost(NavigateAddresses.PrintRegion)
        });
        // The view binds directly to the resolved MotionBase instead of a dedicated view model.
        RegisterFactory("ScrollingStatus", c => new PaneViewModel
        {
            ContentId = "ScrollingStatus",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResScrollingStatusPane") as string ?? "Status Bar",
            Content = new ScrollingStatusPaneView { DataContext = c.Resolve<MotionBase>() }
        });
        // The recording view is in a different namespace from the other views, hence the full
        // name.
        RegisterFactory("Recording", c => new PaneViewModel
        {
            ContentId = "Recording",
            Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResRecordingPane") as string ?? "Recording",
            Content = new MotionHost.RecordPlay.RecordingView { DataContext = c.Resolve<RecordingPaneViewModel>() }
        });

        // === 加载默认系统面板 ===
        ShowDefaultSystemPanes();
    }

    /// <summary>为指定区域创建 Prism Region 宿主</summary>
    private ContentControl CreateRegionHost(string regionName)
    {
        // A fresh host is created on every factory call, so each pane owns its own control.
        var host = new ContentControl();
        // Attaching the region manager and the region name to the control is what lets Prism
        // register the region on it and inject views into it.
        RegionManager.SetRegionManager(host, _container.Resolve<IRegionManager>());
        RegionManager.SetRegionName(host, regionName);
        return host;
    }

    /// <summary>向工厂注册表添加一个面板工厂</summary>
    private void RegisterFactory(string contentId, Func<IContainerProvider, PaneViewModel> factory)
    {
        // The indexer overwrites silently, so registering the same ContentId twice keeps the later
        // factory.
        _factories[contentId] = factory;
    }

    /// <summary>默认布局面板 ContentId</summary>
    public static readonly string[] SystemPaneIds = new[]
    {
        "ThreeDView", "P2P", "Sine", "ReversingSequence", "FilePlay", "GameData", "Gamepad",
        "SeaWave", "Jog", "SineActuator", "JogActuator", "StepSignal", "DOFs", "Actuators", "CommandButtons",
        "ExternalIOStatus", "Turntable", "Mtc", "Print", "ScrollingStatus"
    };
    /// <summary>首次启动布局默认浮动的面板；只在布局中没有该面板、需要手动 Show 时生效</summary>
    public static readonly string[] FloatOnFirstShowPaneIds = new[] { "Maintenance" };
    /// <summary>首次启动布局必须存在、但默认隐藏的面板</summary>
    public static readonly string[] DefaultHiddenPaneIds = new[] { "Joystick", "RealtimePlotting", "GameRealtimePlotting", "Recording" };

    /// <summary>面板 ContentId → 标题本地化资源 key，语言切换时据此刷新已实例化面板的 Title</summary>
    private static readonly Dictionary<string, string> PaneTitleResourceKeys = new()
    {
        ["ThreeDView"] = "LangResThreeDViewPane",
        ["P2P"] = "LangResP2PPane",
        ["Sine"] = "LangResSinePane",
        ["ReversingSequence"] = "LangResReversingSequencePane",
        ["FilePlay"] = "LangResFilePlayPane",
        ["GameData"] = "LangResGameDataPane",
        ["Gamepad"] = "LangResGamepadPane",
        ["SeaWave"] = "LangResSeaWavePane",
        ["Maintenance"] = "LangResMaintenancePane",
        ["Jog"] = "LangResPoseJogPane",
        ["SineActuator"] = "LangResSineActuatorPane",
        ["JogActuator"] = "LangResJogActuatorPane",
        ["StepSignal"] = "LangResStepSignalPane",
        ["Mtc"] = "LangResMtcPane",
        ["DOFs"] = "LangResDOFsPane",
        ["Actuators"] = "LangResActuatorsPane",
        ["ExternalIOStatus"] = "LangResExternalIO",
        ["Turntable"] = "LangResTurntable",
        ["MotionCompensation"] = "LangResMotionCompensation",
        ["Joystick"] = "Joystick",
        ["RealtimePlotting"] = "RealtimePlotting",
        ["GameRealtimePlotting"] = "LangResGameRealtimePlotting",
        ["CommandButtons"] = "LangResCommandButtonsPane",
        ["Print"] = "LangResPrintPane",
        ["ScrollingStatus"] = "LangResScrollingStatusPane",
        ["Recording"] = "LangResRecordingPane",
    };

    /// <summary>加载尚未创建的默认系统面板并显示</summary>
    public void ShowDefaultSystemPanes()
    {
        // New panes are collected first, then added with one AddRange call, and only then made
        // visible and selected.
        var paneFactories = new List<PaneViewModel>();

        // All 20 ids in SystemPaneIds have registered factories. If Tools already holds P2P and
        // Sine, those two are skipped and the other 18 are created. Ids outside this list, such as
        // Maintenance or Joystick, are not created here.
        foreach (var contentId in SystemPaneIds)
        {
            // A pane restored earlier, for instance by EnsurePane, is not created a second time.
            if (Tools.Any(t => t.ContentId == contentId))
            {
                continue;
            }

            // An unregistered id is logged and skipped instead of throwing, so the rest of the
            // defaults still load.
            if (!_factories.TryGetValue(contentId, out var factory))
            {
                Log.Warning("[CustomLayout] ShowDefaultSystemPanes({ContentId}): 没有注册对应的工厂", contentId);
                continue;
            }

            paneFactories.Add(factory(_container));
        }

        Tools.AddRange(paneFactories);
        foreach (var pane in paneFactories)
        {
            // Already-existing panes are left alone; only panes created in this call are forced
            // visible.
            pane.IsVisible = true;
            pane.IsSelected = true;
        }
    }

    /// <summary>
    /// Only panes already in Tools are hidden; nothing is created. Hiding Joystick deactivates its
    /// view, and hiding the plotting panes clears their data through the handlers set up in the
    /// factories.
    /// </summary>
    public void HideDefaultHiddenPanes()
    {
        foreach (var pane in Tools.Where(t => DefaultHiddenPaneIds.Contains(t.ContentId)))
        {
            pane.IsVisible = false;
        }
    }

    /// <summary>按当前语言刷新所有已实例化面板的 Title</summary>
    private void RefreshPaneTitles()
    {
        // Every registered factory's ContentId has an entry in PaneTitleResourceKeys, with the
        // same resource key the factory uses, and that table must stay in step when panes are
        // added.
        foreach (var pane in Tools)
        {
            if (PaneTitleResourceKeys.TryGetValue(pane.ContentId, out var resourceKey))
            {
                // When the lookup yields no string, the current title is kept, which differs from
                // the factories, which fall back to an English literal.
                pane.Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke(resourceKey) as string ?? pane.Title;
            }
        }
    }

    /// <summary>确保指定 ContentId 的面板已创建（不改变显示状态）</summary>
    public PaneViewModel? EnsurePane(string contentId)
    {
        // An existing pane is returned as is, with IsVisible and IsSelected untouched.
        var existing = Tools.FirstOrDefault(t => t.ContentId == contentId);
        if (existing != null) return existing;

        // An unknown id gives a warning and null, which callers such as ShowPane treat as a no-op.
        if (!_factories.TryGetValue(contentId, out var factory))
        {
            Log.Warning("[CustomLayout] EnsurePane({ContentId}): 没有注册对应的工厂", contentId);
            return null;
        }

        // New panes are added with whatever IsVisible default PaneViewModel has; this method never
        // sets it.
        var pane = factory(_container);
        Tools.Add(pane);
        return pane;
    }

    /// <summary>
    /// These delegates are assigned from outside and stay null until then; ShowPane treats a null
    /// IsPaneInLayout as "not in layout" and a null FloatPane as "do not float".
    /// </summary>
    private Func<string, bool>? _isPaneInLayout;
    private Action<string>? _floatPane;

    /// <summary>判断面板是否已在当前布局中</summary>
    public Func<string, bool>? IsPaneInLayout
    {
        get => _isPaneInLayout;
        set
        {
            // Delegate Equals compares target and method, so assigning the same delegate again
            // raises no notifications.
            if (Equals(_isPaneInLayout, value)) return;
            _isPaneInLayout = value;
            OnPropertyChanged(nameof(ShowPaneCommand));
            OnPropertyChanged(nameof(IsPaneInLayout));
        }
    }

    /// <summary>将指定面板浮动显示</summary>
    public Action<string>? FloatPane
    {
        get => _floatPane;
        set
        {
            if (Equals(_floatPane, value)) return;
            _floatPane = value;
            OnPropertyChanged(nameof(ShowPaneCommand));
            OnPropertyChanged(nameof(FloatPane));
        }
    }

    private DelegateCommand<string>? _showPaneCommand;
    /// <summary>
    /// Created on first access; the command parameter is the ContentId passed to ShowPane.
    /// </summary>
    public DelegateCommand<string> ShowPaneCommand => _showPaneCommand ??= new DelegateCommand<string>(ShowPane);

    /// <summary>
    /// 显示指定 ContentId 的面板。如果已存在则直接显示，否则创建后添加并显示。
    /// </summary>
    public void ShowPane(string contentId)
    {
        // For example, ShowPane("Maintenance") with IsPaneInLayout returning false creates the
        // pane if needed, marks it visible and selected, moves it to the end of Tools and then
        // calls FloatPane("Maintenance").
        var pane = EnsurePane(contentId);
        if (pane == null) return;

        // A missing delegate gives false, so every call then takes the remove-and-re-add path
        // below.
        var inLayout = IsPaneInLayout?.Invoke(contentId) ?? false;
        if (inLayout)
        {
            // 在布局中：置顶并显示
            pane.IsVisible = true;
            pane.IsSelected = true;
        }
        else
        {
            // Visibility and selection are set before the pane is re-added, so it re-enters the
            // collection already visible.
            pane.IsVisible = true;
            pane.IsSelected = true;
            // 移到集合末尾重新添加
            Tools.Remove(pane);
            // Remove followed by Add makes the collection report a removal and an addition, and
            // leaves the pane as the last item.
            Tools.Add(pane);
            // 首次显示时需要浮动的面板
            if (FloatOnFirstShowPaneIds.Contains(contentId))
            {
                // Only ids in FloatOnFirstShowPaneIds float, and only on this branch, so a pane
                // that the layout already contains is never floated here.
                FloatPane?.Invoke(contentId);
            }
        }
    }

    /// <summary>隐藏指定 ContentId 的面板（不从集合中移除）</summary>
    public void HidePane(string contentId)
    {
        // Every pane with a matching ContentId is hidden; an unknown id does nothing, and no pane
        // is created or removed.
        foreach (var pane in Tools.Where(t => t.ContentId == contentId))
        {
            pane.IsVisible = false;
        }
    }
}
