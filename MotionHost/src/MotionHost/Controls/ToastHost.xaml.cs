/*
 * Hosts toast messages. The Manager property selects a ToastManager, and its change callback
 * copies that manager's Toasts collection into the read-only Toasts property for the template to
 * render. Each item's dismiss button finds its ToastMessage through its DataContext and asks the
 * current Manager to dismiss it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels.Toasts;

namespace MotionHost.Controls
{
    /// <summary>
    /// 吐司宿主控件：纵向堆叠渲染 <see cref="ToastManager.Toasts"/>。
    /// 上层（宿主窗口）只需要在 XAML 里：
    /// <code>
    /// &lt;controls:ToastHost Manager="{x:Static vm:ToastManager.Default}"/&gt;
    /// </code>
    /// 然后在任何代码里调用 <c>ToastManager.Default.ShowSuccess("\u2026")</c> 等。
    /// 不依赖 PrismContainer。
    /// </summary>
    public partial class ToastHost : UserControl
    {
        public static readonly DependencyProperty ManagerProperty =
            DependencyProperty.Register(
                nameof(Manager),
                typeof(ToastManager),
                typeof(ToastHost),
                new PropertyMetadata(ToastManager.Default, OnManagerChanged));

        /// <summary>
        /// Defaults to the default manager's collection, so Toasts is filled even if Manager is
        /// never set.
        /// </summary>
        public static readonly DependencyPropertyKey ToastsPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(Toasts),
                typeof(ObservableCollection<ToastMessage>),
                typeof(ToastHost),
                new PropertyMetadata(ToastManager.Default.Toasts));

        public static readonly DependencyProperty ToastsProperty = ToastsPropertyKey.DependencyProperty;

        public ToastManager Manager
        {
            get => (ToastManager)GetValue(ManagerProperty);
            set => SetValue(ManagerProperty, value);
        }

        public ObservableCollection<ToastMessage> Toasts =>
            (ObservableCollection<ToastMessage>)GetValue(ToastsProperty);

        public ToastHost()
        {
            InitializeComponent();
        }

        private static void OnManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null new value falls back to the default manager, so Toasts is never set to null
            // here.
            var newManager = e.NewValue as ToastManager ?? ToastManager.Default;
            d.SetValue(ToastsPropertyKey, newManager.Toasts);
        }

        private void DismissButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clicks from elements whose DataContext is not a ToastMessage are ignored.
            if (sender is FrameworkElement fe && fe.DataContext is ToastMessage toast)
            {
                Manager.Dismiss(toast);
            }
        }
    }
}
