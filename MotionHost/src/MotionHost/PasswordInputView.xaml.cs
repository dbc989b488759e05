/*
 * Code-behind for a password entry control that moves keyboard focus into its PasswordBox each
 * time the control's visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MotionHost
{
    /// <summary>
    /// PasswordInputView.xaml 的交互逻辑
    /// </summary>
    public partial class PasswordInputView : UserControl
    {
        public PasswordInputView()
        {
            InitializeComponent();
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
        }

        private async void PasswordInputView_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Yielding lets the dispatcher finish the visibility change before focus is requested.
            await System.Threading.Tasks.Task.Yield();
            Keyboard.Focus(PasswordBox);
        }
    }
}
