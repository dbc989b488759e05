/*
 * User control exposing Title, IsOn and IOSignal as dependency properties so a parent can bind
 * them. Each property registers a change callback, but every callback body is empty, so changes do
 * nothing beyond normal property and binding updates.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels.Settings;

namespace MotionHost
{
    /// <summary>
    /// OutputSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class OutputSettingView : UserControl
    {
        /// <summary>
        /// Defaults are an empty string for Title, false for IsOn and null for IOSignal.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(OutputSettingView), new PropertyMetadata(string.Empty, TitlePropertyChanged));
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register("IsOn", typeof(bool), typeof(OutputSettingView), new PropertyMetadata(false, IsOnPropertyChanged));
        public static readonly DependencyProperty IOSignalProperty = DependencyProperty.Register("IOSignal", typeof(OutputSignals?), typeof(OutputSettingView), new PropertyMetadata(null, IOSignalPropertyChanged));
        public OutputSettingView()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
        private static void TitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public bool IsOn
        {
            get => (bool)GetValue(IsOnProperty);
            set => SetValue(IsOnProperty, value);
        }
        private static void IsOnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public OutputSignals? IOSignal
        {
            get => (OutputSignals?)GetValue(IOSignalProperty);
            set => SetValue(IOSignalProperty, value);
        }
        private static void IOSignalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
