/*
 * Builds the settings window's view model with a callback that shows message boxes owned by this
 * window, and has it report load warnings once the window is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Emulator.Settings;

namespace Emulator;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow
{
    public SettingsWindow()
    {
        InitializeComponent();
        var vm = new SettingsWindowViewModel((message, title, buttons, image) =>
            System.Windows.MessageBox.Show(this, message, title, buttons, image));
        DataContext = vm;
        // Deferred to Loaded so the warnings appear only once the owning window is on screen.
        Loaded += (_, _) => vm.ReportLoadWarnings();
    }

    private void InnerTabs_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if(sender is not TabControl tabs)
            return;

        // Queued at Loaded priority so the selection runs after pending binding work; it picks the
        // first tab only when none is selected and at least one exists.
        tabs.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if(tabs.SelectedIndex < 0 && tabs.Items.Count > 0)
                tabs.SelectedIndex = 0;
        });
    }
}
