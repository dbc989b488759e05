/*
 * Code-behind for a TwinCAT settings view that passes the tree view's selection to its
 * TwinCatSettingsViewModel. The view model is cached when DataContext changes, and each selection
 * change writes SelectedSymbolModel on it.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.Modules.TwinCAT.ViewModels;


namespace MotionHost
{
    /// <summary>
    /// TwinCATSettingsView.xaml 的交互逻辑
    /// </summary>
    public partial class TwinCATSettingsView : UserControl
    {
        /// <summary>
        /// Holds the last DataContext that was a TwinCatSettingsViewModel and stays null until one
        /// arrives.
        /// </summary>
        private TwinCatSettingsViewModel _twinCatSettingsViewModel;
        public TwinCATSettingsView()
        {
            InitializeComponent();
            DataContextChanged += TwinCATSettingsView_DataContextChanged;
        }

        private void TwinCATSettingsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of another type leaves the earlier cached view model in place.
            if(DataContext is TwinCatSettingsViewModel vm) 
                _twinCatSettingsViewModel = vm;
            
        }

        private void TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> routedPropertyChangedEventArgs)
        {
            if(_twinCatSettingsViewModel is null ) 
                return ;
            // Clearing the selection sets null and a SymbolModel is taken as it is. Any other node
            // type keeps the current value, so selecting a non-symbol node after symbol A leaves A
            // selected.
            _twinCatSettingsViewModel.SelectedSymbolModel = routedPropertyChangedEventArgs.NewValue is null ? null :
                routedPropertyChangedEventArgs.NewValue is SymbolModel symbolModel ?
                symbolModel : _twinCatSettingsViewModel.SelectedSymbolModel;
                
        }
    }
}
