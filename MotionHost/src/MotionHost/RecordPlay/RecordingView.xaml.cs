using System.Windows;
using System.Windows.Controls;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.RecordPlay;

namespace MotionHost.RecordPlay;

public partial class RecordingView : UserControl
{
    // Cache of the recording pane VM, set when this view's
    // DataContext is assigned.
    private RecordingPaneViewModel? _vm;

    // Change-detection backing fields for the three volatile labels and the frame-gap banner.
    // An empty initial text suppresses the first assignment, which is a layout no-op anyway.
    private string _prevRecordingTime = string.Empty;
    private string _prevRowCount = string.Empty;
    private string _prevElapsedTime = string.Empty;
    /// <summary>
    /// Null means nothing has been applied yet, so the first frame always sets the banner's
    /// visibility.
    /// </summary>
    private bool? _prevHasFrameGap = null;

    public RecordingView()
    {
        MotionHost.ViewModels.StartupTimer.Measure("  ├ RecordingView ctor", InitializeComponent);

        DataContextChanged += (_, _) => _vm = DataContext as RecordingPaneViewModel;

        // Subscribing on Loaded and unsubscribing on Unloaded keeps an unloaded view from being
        // held by the static event.
        Loaded += (_, _) => CurrentPlatform.OnFrameUpdate += OnFrameUpdate;
        Unloaded += (_, _) => CurrentPlatform.OnFrameUpdate -= OnFrameUpdate;
    }

    /// <summary>
    /// Runs on each frame update. Writes to the controls only when the
    /// underlying value has actually changed.
    /// </summary>
    private void OnFrameUpdate()
    {
        if (_vm == null) return;

        var t = _vm.RecordingTimeText;
        if (t != _prevRecordingTime) { TextBlockRecordingTime.Text = t; _prevRecordingTime = t; }

        // The string is built every frame; the comparison only avoids setting Text again when
        // nothing changed.
        var r = $"{_vm.RowCount} rows";
        if (r != _prevRowCount) { TextBlockRowCount.Text = r; _prevRowCount = r; }

        var g = _vm.HasFrameGap;
        if (g != _prevHasFrameGap)
        {
            PanelFrameGap.Visibility = g ? Visibility.Visible : Visibility.Collapsed;
            _prevHasFrameGap = g;
        }
        // The elapsed-time text is left stale while the banner is hidden and is updated on the
        // first frame the gap reappears.
        if (!g) return;   // skip elapsed-time update when banner is hidden

        var e = _vm.ElapsedTimeText;
        if (e != _prevElapsedTime) { TextBlockElapsedTime.Text = "wall " + e; _prevElapsedTime = e; }
    }
}
