/*
 * Code-behind for the status bar view, which only loads its XAML markup and adds no logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels;

namespace MotionHost
{
    /// <summary>
    /// StatusBarView.xaml 的交互逻辑！
    /// </summary>
    public partial class StatusBarView : UserControl
    {
        public StatusBarView()
        {
            InitializeComponent();
        }
    }
}
