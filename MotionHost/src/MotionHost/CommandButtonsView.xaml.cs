/*
 * Code-behind for a button panel that loads its XAML inside a labelled StartupTimer.Measure call.
 * It keeps a reference to its view model whenever the DataContext becomes a
 * CommandButtonsViewModel.
 */
using System.Windows.Controls;
using MotionHost.ViewModels;

namespace MotionHost;

/// <summary>
/// CommandButtonsView.xaml 的交互逻辑
/// </summary>
public partial class CommandButtonsView : UserControl
{
    private CommandButtonsViewModel _vm;

    public CommandButtonsView()
    {
        StartupTimer.Measure("  ├ CommandButtonsView ctor", () => InitializeComponent());
        DataContextChanged += CommandButtonsView_DataContextChanged;
    }

    private void CommandButtonsView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Only a CommandButtonsViewModel is stored; any other DataContext, including null, leaves
        // the previously cached _vm in place.
        if (DataContext is CommandButtonsViewModel vm)
        {
            this._vm = vm;
        }
    }

    private void CommandButtonsView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
    }
}
