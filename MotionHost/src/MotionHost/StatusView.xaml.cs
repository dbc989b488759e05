/*
 * Code-behind for the status view; construction runs InitializeComponent through
 * StartupTimer.Measure under a labelled entry and adds nothing else.
 */
using System.Windows;
using System.Windows.Controls;
using MotionHost.Controls;
using MotionHost.ViewModels;

namespace MotionHost
{
    /// <summary>
    /// StatusView.xaml 的交互逻辑
    /// </summary>
    public partial class StatusView : UserControl
    {
        public StatusView()
        {
            StartupTimer.Measure("  ├ StatusView ctor", InitializeComponent);
        }
    }
}
