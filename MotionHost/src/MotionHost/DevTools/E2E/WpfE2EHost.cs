/*
 * Implements the E2E host contract over a WPF main window and a Prism container. Modal message
 * boxes serve the async confirm and notify calls, pane state is read from the resolved shell view
 * model, and secondary windows are shown and wrapped in a disposable handle. Every async method
 * finishes synchronously and returns an already completed task.
 */
using System.Windows;
using System.Windows.Threading;
using Prism.Ioc;
using MotionHost.CustomLayout;
using MotionHost.E2E;
using MotionHost.Tools;
using MotionHost.ViewModels;

namespace MotionHost.DevTools.E2E;

/// <summary>IE2EHost 的 WPF 实装(AvalonDock shell)。</summary>
internal sealed class WpfE2EHost : IE2EHost
{
    private readonly Window _mainWindow;
    private readonly IContainerProvider _container;

    public WpfE2EHost(Window mainWindow, IContainerProvider container)
    {
        _mainWindow = mainWindow;
        _container = container;
    }

    /// <summary>
    /// Awaiting a yield at ApplicationIdle resumes only after the dispatcher has drained work
    /// queued at higher priorities, such as layout and rendering.
    /// </summary>
    public async Task YieldToIdleAsync()
    {
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// MessageBox.Show blocks until the user answers, so the task returned is already complete;
    /// only OK maps to true, while Cancel or closing the box gives false.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message)
        => Task.FromResult(System.Windows.MessageBox.Show(_mainWindow, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Information)
            == MessageBoxResult.OK);

    public Task ShowMessageAsync(string title, string message, bool warning)
    {
        System.Windows.MessageBox.Show(_mainWindow, message, title, MessageBoxButton.OK,
            warning ? MessageBoxImage.Warning : MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    public void Shutdown(int exitCode) => Application.Current.Shutdown(exitCode);

    public string ShellName => _mainWindow.GetType().Name;
    public bool IsCustomLayoutShell => _mainWindow is CustomLayoutMainWindow;

    /// <summary>AvalonDock 主窗格的 ContentId。</summary>
    public string MainViewName => "MainView";

    /// <summary>三维内容区始终存在。</summary>
    public bool HasThreeDContentRegion => true;

    public IReadOnlyCollection<string> ExpectedPaneIds => CustomLayoutShellViewModel.SystemPaneIds;

    /// <summary>
    /// Resolves the shell view model on every read and collects its tools' ContentIds into a set,
    /// so a duplicated id appears once.
    /// </summary>
    public IReadOnlyCollection<string> OpenPaneIds
        => Prism.Ioc.IContainerProviderExtensions.Resolve<CustomLayoutShellViewModel>(_container).Tools.Select(t => t.ContentId).ToHashSet();

    public Task<IE2EWindow> OpenSettingsWindowAsync(SettingsWindowViewModel vm)
    {
        var window = new SettingsWindow { DataContext = vm };
        window.Show();
        return Task.FromResult<IE2EWindow>(new Handle(window, () => window.Close()));
    }

    public Task<IE2EWindow> OpenRealtimePlottingAsync()
    {
        var window = _container.Resolve<RealtimePlottingWindow>();
        window.Show();
        return Task.FromResult<IE2EWindow>(new Handle(window, () => window.Hide()));
    }

    public void ChangeLanguage(string lang) => LanguageChanger.ChangeLanguage(lang);

    public void LoadDefaultLanguage() => LanguageChanger.LoadDefaultLanguage();

    /// <summary>
    /// Disposing runs the action supplied by the opener: the settings window is closed, while the
    /// plotting window resolved from the container is only hidden.
    /// </summary>
    private sealed class Handle(Window window, Action dispose) : IE2EWindow, IAsyncDisposable
    {
        public bool IsVisible => window.IsVisible;
        public ValueTask DisposeAsync()
        {
            dispose();
            return ValueTask.CompletedTask;
        }
    }
}
