/*
 * Code-behind for a view whose Drivers selector is filled with seven entries: key 0 for all
 * drivers and keys 1 to 6 for single drivers.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace MotionHost
{
    /// <summary>
    /// SDOView.xaml 的交互逻辑
    /// </summary>
    public partial class SDOView : UserControl
    {
        public SDOView()
        {
            InitializeComponent();
            // Because the source is a dictionary, each item the selector gets is a
            // KeyValuePair<int, string> of number and display text.
            Dictionary<int, string> driVers = new Dictionary<int, string>
            {
                {0,"All Driver"},
                {1,"Driver1" },
                {2, "Driver2" },
                {3,"Driver3" },
                {4,"Driver4" },
                {5,"Driver5" },
                {6,"Driver6" },
            };
            Drivers.ItemsSource = driVers;
        }
    }
}
