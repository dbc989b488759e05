using System.Windows.Controls;

namespace MotionHost;

/// <summary>
/// DOFsView.xaml 的交互逻辑
/// </summary>
public partial class DOFsView : UserControl
{
    /// <summary>
    /// Builds the visual tree from the XAML; named elements are null until this runs.
    /// </summary>
    public DOFsView()
    {
        InitializeComponent();
    }
}
