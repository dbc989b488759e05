using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.Modules.Mtc.ViewModels;

namespace MotionHost
{
    /// <summary>
    /// MtcStatusView.xaml 的交互逻辑
    /// </summary>
    public partial class MtcStatusView : UserControl
    {
        /// <summary>
        /// Cached from DataContext so the per-frame handler can skip the type check.
        /// </summary>
        private MtcStatusViewModel? _vm;
        public MtcStatusView()
        {
            InitializeComponent();
            DataContextChanged += MtcStatusView_DataContextChanged;
            // Subscribed while the view is loaded and removed when it is unloaded, so the platform
            // event does not keep a discarded view alive.
            CrossPlatform.CurrentPlatform.OnFrameUpdate += OnFrameUpdate;
            Loaded += (s, e) =>
            {
                CrossPlatform.CurrentPlatform.OnFrameUpdate -= OnFrameUpdate;
                CrossPlatform.CurrentPlatform.OnFrameUpdate += OnFrameUpdate;
            };
            Unloaded += (s, e) => CrossPlatform.CurrentPlatform.OnFrameUpdate -= OnFrameUpdate;
        }

        private void MtcStatusView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of another type keeps the previous view model.
            if (DataContext is MtcStatusViewModel vm)
            {
                _vm = vm;
            }
        }

        /// <summary>
        /// Text is pulled once per frame rather than bound, so the displayed time follows the frame
        /// update rate.
        /// </summary>
        private void OnFrameUpdate()
        {
            // Before a matching DataContext arrives, frames are ignored.
            if (_vm == null) return;
            TextBlockCurrentTime.Text = _vm.CurrentTimeText;
        }
    }
}
