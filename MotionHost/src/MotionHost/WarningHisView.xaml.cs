/*
 * Code-behind for the WarningHisView control; the constructor loads its XAML and no other logic
 * runs here.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost
{
    /// <summary>
    /// WarningHisView.xaml 的交互逻辑
    /// </summary>
    public partial class WarningHisView : UserControl
    {
        public WarningHisView()
        {
            InitializeComponent();
        }
    }
}
