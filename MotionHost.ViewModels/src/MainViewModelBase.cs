/*
 * Turns digital input edges into motion-base and script-player actions, and provides the commands
 * for the tools menu, license, about box and SDK page. The constructor subscribes to property
 * changes on the external IO client and on the motion base. Each handler maps the changed input
 * name to its configured InputSetting and calls RunInputAction, which sends a press edge to the
 * run path and a release edge to the cancel path. Script files are read on the event thread, then
 * queued through DispatchToUi, where the file player or the stroke playback service is used.
 * Derived classes fill the tools menu through AddCoreItems when they call InitToolsMenu.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Prism.Commands;
using Prism.Ioc;
using MotionHost.ViewModels.Contributors;
using MotionHost.AppServices.Services;
using MotionHost.Core;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.ViewModels.Settings;
using Prism.Events;
using MessageBox.Shared;
using MotionHost.Script;
using Serilog;

namespace MotionHost.ViewModels
{
    public abstract class MainViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Used to resolve views, view models, the script player and the stroke playback service
        /// when they are needed; the script paths return early when it is null.
        /// </summary>
        protected readonly IContainerProvider _container;

        private DelegateCommand _licenseCommand;
        private DelegateCommand _helpCommand;
        private DelegateCommand _viewSdkCommand;

        // 摇杆模块提供的行程脚本播放接口. 摇杆模块可能未加载, 因此解析结果做缓存并容忍缺失.
        private IStrokeScriptPlayback _strokeScriptPlayback;
        /// <summary>
        /// Set once the missing-service warning has been written, so repeated triggers without a
        /// stroke playback service log only the first time.
        /// </summary>
        private bool _strokeScriptPlaybackMissingLogged;

        protected abstract void AddCoreItems();

        /// <summary>
        /// Resolved from the container on every access rather than kept in a field.
        /// </summary>
        private ScriptPlayer ScriptPlayer => _container.Resolve<ScriptPlayer>();

        /// <summary>
        /// Kept sorted by DisplayOrder only as long as items are added through AddToolMenuItem.
        /// </summary>
        public ObservableCollection<ToolMenuItem> ToolsMenu { get; } = new ObservableCollection<ToolMenuItem>();

        public MotionBase MotionBase { get; }

        protected MainViewModelBase(MotionBase motionBase, IContainerProvider container)
        {
            MotionBase = motionBase;
            _container = container;

            // These two subscriptions are the only route by which input changes reach
            // RunInputAction.
            ExternalIOClient.Default.PropertyChanged += ExternalIOClient_PropertyChanged;
            MotionBase.PropertyChanged += MotionBase_PropertyChanged;
        }

        public void AddToolMenuItem(ToolMenuItem item)
        {
            // Walks past every item whose DisplayOrder is less than or equal to the new one, so
            // items with equal orders keep their arrival order. Example: with orders 1, 3, 3, 5, a
            // new item of order 3 stops at insertAt 3, giving 1, 3, 3, new 3, 5.
            var insertAt = 0;
            while (insertAt < ToolsMenu.Count && ToolsMenu[insertAt].DisplayOrder <= item.DisplayOrder)
                insertAt++;
            ToolsMenu.Insert(insertAt, item);
        }

        protected void InitToolsMenu()
        {
            AddCoreItems();
        }

        /// <summary>
        /// Every item from every contributor is placed by AddToolMenuItem, so the order in which
        /// contributors are listed only settles ties between equal DisplayOrder values.
        /// </summary>
        public void LoadContributors(IEnumerable<IToolMenuContributor> contributors)
        {
            foreach (var contributor in contributors)
            {
                foreach (var item in contributor.GetMenuItems())
                    AddToolMenuItem(item);
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards, so every binding gets the same command
        /// instance; the other commands follow the same pattern.
        /// </summary>
        public DelegateCommand LicenseCommand => _licenseCommand ?? (_licenseCommand = new DelegateCommand(License));

        protected void License()
        {
            // The view is resolved by its registered name and typed as object. The platform hook
            // then binds it to its view model; if SetDataContext is null, the view is shown
            // without a data context.
            var view = _container.Resolve<object>("LicenseView");
            var viewModel = _container.Resolve<LicenseViewModel>();
            CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, viewModel);
            // Resource lookups yield null when the platform has no GetResource hook or when the
            // resource is not a string.
            var vm = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResLicenseTitle") as string,
                Message = "",
                CustomizeContent = view,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
            };
            // The only button is the cancel button, and clicking it just closes this dialog.
            vm.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResGoBack") as string,
                IsCancel = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(vm);
                }
            });
            MessageBoxManager.Default.ShowMessageBox(vm);
        }

        public DelegateCommand HelpCommand => _helpCommand ?? (_helpCommand = new DelegateCommand(Help));

        private void Help()
        {
            // Uses the same dialog pattern as License, but with an OK button marked as the default
            // instead of a cancel button.
            var view = _container.Resolve<object>("AboutView");
            var viewModel = _container.Resolve<AboutViewModel>();
            CrossPlatform.CurrentPlatform.SetDataContext?.Invoke(view, viewModel);
            var vm = new MessageBoxViewModel()
            {
                Title = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResAbout") as string,
                Message = "",
                CustomizeContent = view,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
            };
            vm.ButtonBehaviors.Add(new ButtonBehavior()
            {
                ButtonContent = CrossPlatform.CurrentPlatform.GetResource?.Invoke("LangResOK") as string,
                IsDefault = true,
                ClickAction = () =>
                {
                    MessageBoxManager.Default.CloseMessageBox(vm);
                }
            });
            MessageBoxManager.Default.ShowMessageBox(vm);
        }

        public DelegateCommand ViewSdkCommand => _viewSdkCommand ?? (_viewSdkCommand = new DelegateCommand(ViewSdk));

        private void ViewSdk()
        {
            // The bool returned by OpenUrl is ignored here, so a failure to open the page shows
            // nothing.
            OpenUrl("https://vendor-portal.example/support");
        }

        // 用系统默认浏览器打开超链接
        public static bool OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its registered
                // handler instead of treating it as a path to an executable.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return true;
            }
            catch
            {
                // Any exception from starting the handler is caught and reported only through the
                // false return value.
                return false;
            }
        }

        private void ExternalIOClient_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Settings are read again at each event, so configuration changes apply to the next
            // edge without resubscribing.
            var settings = ExternalIOSettings.Default;
            switch (e.PropertyName)
            {
                // Only X1 to X4 are mapped; any other property name from the client falls through
                // to default and is ignored.
                case nameof(ExternalIOClient.Default.X1):
                    RunInputAction(ExternalIOClient.Default.X1, settings.X1);
                    break;

                case nameof(ExternalIOClient.Default.X2):
                    RunInputAction(ExternalIOClient.Default.X2, settings.X2);
                    break;

                case nameof(ExternalIOClient.Default.X3):
                    RunInputAction(ExternalIOClient.Default.X3, settings.X3);
                    break;

                case nameof(ExternalIOClient.Default.X4):
                    RunInputAction(ExternalIOClient.Default.X4, settings.X4);
                    break;

                default:
                    break;
            }
        }

        private void MotionBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Inputs DI1 to DI8 pair with InputSetting1 to InputSetting8 by number.
            var settings = IOSettings.Default;
            switch (e.PropertyName)
            {
                case nameof(MotionBase.DI1):
                    RunInputAction(MotionBase.DI1, settings.InputSetting1);
                    break;

                case nameof(MotionBase.DI2):
                    RunInputAction(MotionBase.DI2, settings.InputSetting2);
                    break;

                case nameof(MotionBase.DI3):
                    RunInputAction(MotionBase.DI3, settings.InputSetting3);
                    break;

                case nameof(MotionBase.DI4):
                    RunInputAction(MotionBase.DI4, settings.InputSetting4);
                    break;

                case nameof(MotionBase.DI5):
                    RunInputAction(MotionBase.DI5, settings.InputSetting5);
                    break;

                case nameof(MotionBase.DI6):
                    RunInputAction(MotionBase.DI6, settings.InputSetting6);
                    break;

                case nameof(MotionBase.DI7):
                    RunInputAction(MotionBase.DI7, settings.InputSetting7);
                    break;

                case nameof(MotionBase.DI8):
                    RunInputAction(MotionBase.DI8, settings.InputSetting8);
                    break;

                default:
                    break;
            }
        }

        private void RunInputAction(bool isOn, InputSetting inputSetting)
        {
            // A disabled setting ignores both edges, so neither the action nor its cancel runs.
            if (!inputSetting.IsOn)
                return;

            // A false value counts as the release edge and is sent to the cancel path.
            if (!isOn)
            {
                RunInputCancelAction(inputSetting);
                return;
            }

            switch (inputSetting.Signal)
            {
                case InputSignals.PlayScript:
                    TryRunPlayScript(inputSetting);
                    break;

                case InputSignals.PlayStrokeScript:
                    TryRunPlayStrokeScript(inputSetting);
                    break;

                // Descend and Neutral act only on the press edge; the cancel path has no case for
                // them.
                case InputSignals.Descend:
                    MotionBase.Descend();
                    break;

                case InputSignals.Neutral:
                    MotionBase.Neutral();
                    break;

                default:
                    break;
            }
        }

        private void RunInputCancelAction(InputSetting inputSetting)
        {
            // With CancelAction set to None, a release does nothing, even for script signals.
            if (inputSetting.CancelAction == InputCancelActions.None)
                return;

            switch (inputSetting.Signal)
            {
                case InputSignals.PlayScript:
                    TryCancelPlayScript(inputSetting);
                    break;

                case InputSignals.PlayStrokeScript:
                    TryCancelPlayStrokeScript(inputSetting);
                    break;

                default:
                    break;
            }
        }

        // IO 事件处理运行在后台线程, 而脚本播放器的状态只能在 UI 线程访问.
        private static void DispatchToUi(Action action)
        {
            // When the platform provides no UI dispatcher, the action runs synchronously on the
            // calling thread.
            var invoke = CrossPlatform.CurrentPlatform.UIDispatcherInvokeAsync;
            if (invoke != null)
                invoke(() =>
                {
                    // Checked when the queued action runs, not when it is queued, so work queued
                    // just before shutdown is dropped.
                    if (CrossPlatform.CurrentPlatform.IsShuttingDown)
                        return;
                    action();
                });
            else
                action();
        }

        // zh: 输入触发的是"姿态脚本"文件 (ScriptPlayer 的直接执行器语义).
        // en: The trigger is a "pose script" file (ScriptPlayer direct-executor semantics).
        private void TryRunPlayScript(InputSetting inputSetting)
        {
            // The existence check and the parsing run on the event thread, before anything is
            // queued.
            if (_container == null || !(inputSetting.ScriptFileName is string scriptFile) || !File.Exists(scriptFile))
                return;

            var script = ScriptReader.Read(scriptFile);
            // Stroke percent scripts are rejected here with a warning; the file player does not
            // handle them.
            if (script.MotionMode == MotionModes.StrokePercent)
            {
                Log.Warning("[IO] 输入触发的脚本 {File} 是行程百分比脚本, 文件播放不支持, 已忽略", scriptFile);
                return;
            }

            // When the cancel action is Pause, a later press may resume the script rather than
            // restart it.
            var resumeIfLoaded = inputSetting.CancelAction == InputCancelActions.Pause;
            DispatchToUi(() =>
            {
                var player = ScriptPlayer;
                // A trigger that arrives while the player is playing or preparing is dropped, not
                // queued.
                if (player.IsPlaying || player.IsPreparing)
                {
                    Log.Information("[IO] 文件播放器忙, 忽略姿态脚本触发: {File}", scriptFile);
                    return;
                }
                // The reload is skipped only when resuming is wanted, the index is above 0 and the
                // loaded file is this one (compared case-insensitively). For example, a script
                // paused at index 12 continues from 12, while one at index 0, or a different file,
                // is opened afresh.
                if (!(resumeIfLoaded && player.Index > 0 && string.Equals(player.SourceFileName, scriptFile, StringComparison.OrdinalIgnoreCase)))
                    player.OpenScript(script, scriptFile);
                // CanPlay is checked after opening, so a script the player cannot play is loaded
                // but not started.
                if (player.CanPlay)
                    player.PlayAsync();
            });
        }

        private void TryCancelPlayScript(InputSetting inputSetting)
        {
            if (_container == null || !(inputSetting.ScriptFileName is string scriptFile))
                return;

            var stop = inputSetting.CancelAction == InputCancelActions.Stop;
            DispatchToUi(() =>
            {
                var player = ScriptPlayer;
                // Acts only when the player holds this input's file, so a script opened from
                // elsewhere is left alone.
                if (!string.Equals(player.SourceFileName, scriptFile, StringComparison.OrdinalIgnoreCase))
                    return;
                // Stop when CancelAction is Stop; any other value that reaches here, such as
                // Pause, pauses instead.
                if (stop)
                    player.Stop();
                else
                    player.Pause();
            });
        }

        // 将行为调度到 UI 线程, 并定位脚本播放服务 (未加载时忽略).
        private void RunOnStrokeScriptPlayback(string scriptFile, Action<IStrokeScriptPlayback, string> action)
        {
            if (_container == null || scriptFile == null)
                return;

            DispatchToUi(() =>
            {
                // The first registered service is cached once it is found; while none is
                // registered, the lookup repeats on every trigger.
                var playback = _strokeScriptPlayback ??= _container.Resolve<IEnumerable<IStrokeScriptPlayback>>().FirstOrDefault();
                if (playback == null)
                {
                    if (!_strokeScriptPlaybackMissingLogged)
                    {
                        _strokeScriptPlaybackMissingLogged = true;
                        Log.Warning("[IO] 未找到行程脚本播放服务 (摇杆模块未加载), 已忽略: {File}", scriptFile);
                    }
                    return;
                }

                // The action receives the resolved service and the same file name that was passed
                // in.
                action(playback, scriptFile);
            });
        }

        // zh: 行程脚本由行程脚本播放服务处理.
        // en: Stroke scripts are handled by the stroke script playback service.
        private void TryRunPlayStrokeScript(InputSetting inputSetting)
        {
            // The resume flag is passed on to the service, which decides how resuming is carried
            // out.
            var resumeIfLoaded = inputSetting.CancelAction == InputCancelActions.Pause;
            RunOnStrokeScriptPlayback(inputSetting.StrokeScriptFileName, (playback, file) => playback.TryPlayStrokeScript(file, resumeIfLoaded));
        }

        private void TryCancelPlayStrokeScript(InputSetting inputSetting)
        {
            var stop = inputSetting.CancelAction == InputCancelActions.Stop;
            // Uses the same stop-or-pause rule as TryCancelPlayScript, but the file name is handed
            // to the service rather than compared here.
            RunOnStrokeScriptPlayback(inputSetting.StrokeScriptFileName, (playback, file) =>
            {
                if (stop)
                    playback.TryStopStrokeScript(file);
                else
                    playback.TryPauseStrokeScript(file);
            });
        }
    }
}
