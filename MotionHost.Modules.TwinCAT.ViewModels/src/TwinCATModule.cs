/*
 * Hooks the TwinCAT settings popup into the host. RegisterTypes makes the settings view model and
 * TwinCatSettings singletons, and OnInitialized hands a launcher to the motion-controller popup
 * registry under the TwinCat type. When launched, ShowAsync points the shared view model at the
 * current motion base's IP and shows the settings view in a message box with Back, Read and Write
 * All buttons. Property-change handlers keep the buttons' enabled state current only while the box
 * is open.
 */
using System.Runtime.CompilerServices;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using Prism.Ioc;
using Prism.Modularity;
using ValteNo.CommonModule;

namespace MotionHost.Modules.TwinCAT.ViewModels;

public class TwinCATModule : IModule
{
    public void RegisterTypes(IContainerRegistry r)
    {
        // Singletons mean the popup, the view and any other resolver share one view model, so
        // values read in one place are seen in the others.
        r.RegisterSingleton<TwinCatSettingsViewModel>();
        r.RegisterSingleton<TwinCatSettings>();
    }

    public void OnInitialized(IContainerProvider c)
    {
        TwinCATPopupHandler.Register(c);
    }
}

public static class TwinCATPopupHandler
{
    public static void Register(IContainerProvider container)
    {
        // The lambda captures the container, so every launch resolves its pieces at that moment
        // rather than at startup.
        MotionControllerSettingsPopupRegistry.Register(MotionControllerTypes.TwinCat, () => ShowAsync(container));
    }

    static async Task ShowAsync(IContainerProvider container)
    {
        var motionBase = container.Resolve<MotionBase>();
        var view = container.Resolve<object>("TwinCATSettingsView");
        var tcViewModel = container.Resolve<TwinCatSettingsViewModel>();
        // The popup reads and writes the controller it is opened for, as navigating to the view does.
        tcViewModel.TwinCatSettings.IPAddress = motionBase.MotionBaseIP;

        // 让 View 的 DataContext 指向同一个 Singleton VM
        CurrentPlatform.SetDataContext?.Invoke(view, tcViewModel);

        var vm = new MessageBoxViewModel
        {
            Title = CurrentPlatform.GetResource?.Invoke("LangResTwinCATSettingsTitle") as string,
            Message = "",
            CustomizeContent = view,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = MessageBox.Shared.HorizontalAlignment.Stretch,
            VerticalContentAlignment = MessageBox.Shared.VerticalAlignment.Stretch,
            HorizontalAlignment = MessageBox.Shared.HorizontalAlignment.Stretch,
            VerticalAlignment = MessageBox.Shared.VerticalAlignment.Stretch
        };

        var backButton = new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("GoBack") as string,
            IsCancel = true,
            ClickAction = () => MessageBoxManager.Default.CloseMessageBox(vm)
        };

        var readButton = new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("Read") as string,
            ClickAction = () => tcViewModel.ReadAsync().Forget(),
            CanExecute = motionBase.IsConnected
        };
        // CanExecute here is only a snapshot taken at creation; the handlers below refresh it, and
        // Write All stays off until the view model reports HasRead.
        var writeAllButton = new ButtonBehavior()
        {
            ButtonContent = CurrentPlatform.GetResource?.Invoke("LangResWriteAll") as string,
            ClickAction = () => tcViewModel.WriteAllAsync().Forget(),
            CanExecute = motionBase.IsConnected && tcViewModel.HasRead
        };
        vm.ButtonBehaviors.Add(backButton);
        vm.ButtonBehaviors.Add(readButton);
        vm.ButtonBehaviors.Add(writeAllButton);

        // Showing is not awaited, so the handlers can be attached while the box is open; closing
        // is awaited separately below.
        MessageBoxManager.Default.ShowMessageBox(vm).Forget();
        void UpdateButtonsState(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            readButton.CanExecute = motionBase.IsConnected;
            writeAllButton.CanExecute = motionBase.IsConnected && tcViewModel.HasRead;
        }
        void UpdateWriteButtonState(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            writeAllButton.CanExecute = motionBase.IsConnected && tcViewModel.HasRead;
        }
        tcViewModel.PropertyChanged += UpdateWriteButtonState;
        ((MotionHost.Core.ViewModelBase)motionBase).PropertyChanged += UpdateButtonsState;

        await vm.WaitUntilClosed();
        // The view model is a singleton, so without detaching, every opening would leave one more
        // handler on it after its popup had closed.
        tcViewModel.PropertyChanged -= UpdateWriteButtonState;
        ((MotionHost.Core.ViewModelBase)motionBase).PropertyChanged -= UpdateButtonsState;

    }
}
