using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MotionHost.Controls;

/// <summary>
/// A content control that animates between an expanded and a narrow collapsed width,
/// and optionally between its natural height and a collapsed height.
/// </summary>
public class CollapsibleSidePanel : ContentControl
{
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedChanged));

    public static readonly DependencyProperty ExpandedWidthProperty =
        DependencyProperty.Register(nameof(ExpandedWidth), typeof(double), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(500.0));

    public static readonly DependencyProperty CollapsedWidthProperty =
        DependencyProperty.Register(nameof(CollapsedWidth), typeof(double), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(16.0));

    /// <summary>When set, the panel also animates its height between this and the
    /// natural (content-driven) height; NaN leaves height entirely to the parent layout.</summary>
    public static readonly DependencyProperty CollapsedHeightProperty =
        DependencyProperty.Register(nameof(CollapsedHeight), typeof(double), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(double.NaN));

    /// <summary>
    /// A caller-known expanded height to animate back to, used instead of the last known
    /// or measured height. NaN (the default) uses those as usual.
    /// </summary>
    public static readonly DependencyProperty ExpandedHeightHintProperty =
        DependencyProperty.Register(nameof(ExpandedHeightHint), typeof(double), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(double.NaN));

    public static readonly DependencyProperty AnimationDurationProperty =
        DependencyProperty.Register(nameof(AnimationDuration), typeof(Duration), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(new System.Windows.Duration(TimeSpan.FromSeconds(0.3))));

    /// <summary>Corner radius made available to the panel's template.</summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// The edge the expand/collapse control hugs; the content's scale transform anchors to
    /// the opposite edge. Right suits a panel docked on the left edge of its parent.
    /// </summary>
    public static readonly DependencyProperty ToggleSideProperty =
        DependencyProperty.Register(nameof(ToggleSide), typeof(ToggleSide), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(ToggleSide.Right));

    /// <summary>How the width change is realized: animating Width (reflows content live) or a
    /// render-transform (smoother, but content visibly scales while collapsed).</summary>
    public static readonly DependencyProperty CollapseModeProperty =
        DependencyProperty.Register(nameof(CollapseMode), typeof(CollapseMode), typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(CollapseMode.Width));

    private const string PartContentWrapper = "PART_ContentWrapper";

    private FrameworkElement? _wrapper;
    private ScaleTransform? _scale;
    private double _expandedHeight = 0;

    // Vertical alignment captured before the first height collapse, restored on expand.
    private System.Windows.VerticalAlignment _originalVerticalAlignment;
    private bool _alignmentCaptured;
    private bool _heightCollapsed;

    static CollapsibleSidePanel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CollapsibleSidePanel),
            new FrameworkPropertyMetadata(typeof(CollapsibleSidePanel)));
    }

    public CollapsibleSidePanel()
    {
        // Apply the initial width and height once laid out.
        Loaded += OnLoaded;
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public double ExpandedWidth
    {
        get => (double)GetValue(ExpandedWidthProperty);
        set => SetValue(ExpandedWidthProperty, value);
    }

    public double CollapsedWidth
    {
        get => (double)GetValue(CollapsedWidthProperty);
        set => SetValue(CollapsedWidthProperty, value);
    }

    public double CollapsedHeight
    {
        get => (double)GetValue(CollapsedHeightProperty);
        set => SetValue(CollapsedHeightProperty, value);
    }

    /// <summary>
    /// Raised when a height collapse or restore has completed; immediately when the
    /// change is not animated, otherwise when the height animation finishes.
    /// </summary>
    public event EventHandler? HeightTransitionCompleted;

    public double ExpandedHeightHint
    {
        get => (double)GetValue(ExpandedHeightHintProperty);
        set => SetValue(ExpandedHeightHintProperty, value);
    }

    public Duration AnimationDuration
    {
        get => (Duration)GetValue(AnimationDurationProperty);
        set => SetValue(AnimationDurationProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public ToggleSide ToggleSide
    {
        get => (ToggleSide)GetValue(ToggleSideProperty);
        set => SetValue(ToggleSideProperty, value);
    }

    public CollapseMode CollapseMode
    {
        get => (CollapseMode)GetValue(CollapseModeProperty);
        set => SetValue(CollapseModeProperty, value);
    }

    /// <summary>
    /// Captures the wrapper child and, in RenderTransform mode, gives it a scale transform
    /// once the visual tree is built; before this the named part simply doesn't exist.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _wrapper = GetTemplateChild(PartContentWrapper) as FrameworkElement;
        if (_wrapper == null) return;

        // The origin is set in every mode so that switching the mode later and re-applying the
        // template needs no further change.
        _wrapper.RenderTransformOrigin = ToggleSide == ToggleSide.Left
            ? new Point(1, 0.5)
            : new Point(0, 0.5);

        if (CollapseMode != CollapseMode.RenderTransform) return;

        _scale = new ScaleTransform(IsExpanded ? 1 : 0, 1);
        _wrapper.RenderTransform = _scale;
        _wrapper.Opacity = IsExpanded ? 1 : 0;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the panel is re-parented; unsubscribing keeps the initial
        // snap from overriding a later animated state.
        Loaded -= OnLoaded;
        if (CollapseMode == CollapseMode.Width)
        {
            BeginAnimation(WidthProperty, null);
            Width = IsExpanded ? ExpandedWidth : CollapsedWidth;
        }

        // When a collapse before load has already captured the alignment, it is not recaptured
        // here, since the current value is then the pinned Bottom.
        if (!_heightCollapsed)
            CaptureOriginalAlignment();

        UpdateCollapsedHeight(animate: false);
    }

    private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (CollapsibleSidePanel)d;
        bool expanded = (bool)e.NewValue;
        var ease = new CircleEase { EasingMode = EasingMode.EaseOut };

        // Height is updated before the width branch returns so it changes in both collapse modes;
        // unloaded panels snap because ActualHeight is not known yet.
        panel.UpdateCollapsedHeight(animate: panel.IsLoaded);

        if (panel.CollapseMode == CollapseMode.RenderTransform)
        {
            // The parts exist only after the template has been applied, so a toggle before that
            // leaves the transform at its earlier value.
            if (panel._scale == null || panel._wrapper == null) return;

            panel._scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation { To = expanded ? 1 : 0, Duration = panel.AnimationDuration, EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
            panel._wrapper.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation { To = expanded ? 1 : 0, Duration = panel.AnimationDuration, EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
            return;
        }

        double target = expanded ? panel.ExpandedWidth : panel.CollapsedWidth;
        // Width is NaN when unset, so the first toggle before load or without an explicit Width
        // jumps to the target.
        if (double.IsNaN(panel.Width))
        {
            // An auto-sized width can't be animated from NaN; snap it instead.
            panel.BeginAnimation(FrameworkElement.WidthProperty, null);
            panel.Width = target;
        }
        else
        {
            panel.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation { To = target, Duration = panel.AnimationDuration, EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
        }
    }

    private void UpdateCollapsedHeight(bool animate)
    {
        if (double.IsNaN(CollapsedHeight)) return;

        if (!IsExpanded)
        {
            // Guards against repeated collapses re-running the capture and animation; the flag is
            // cleared only by the expand branch below.
            if (_heightCollapsed) return;
            _heightCollapsed = true;
            CaptureOriginalAlignment();

            // Pin the panel to Bottom while its height is collapsed.
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            // ActualHeight is zero before the first layout pass, and animating from zero would
            // grow the panel instead of shrinking it, so that case snaps.
            if (animate && ActualHeight > 0)
            {
                // Math.Max keeps the tallest height seen, so a collapse started mid-animation,
                // while ActualHeight is still shrinking, cannot lower the height used for restore.
                _expandedHeight = Math.Max(_expandedHeight, ActualHeight);
                AnimateHeight(ActualHeight, CollapsedHeight, RaiseHeightTransitionCompleted);
            }
            else
            {
                BeginAnimation(FrameworkElement.HeightProperty, null);
                Height = CollapsedHeight;
                RaiseHeightTransitionCompleted();
            }
            return;
        }

        if (!_heightCollapsed) return;
        _heightCollapsed = false;

        // Restore to the hinted or last known expanded height, measuring the content
        // when neither is known; afterwards the height is cleared and the captured
        // alignment restored so the parent layout drives the size again.
        double restore = double.IsNaN(ExpandedHeightHint) ? _expandedHeight : ExpandedHeightHint;
        // Zero means no hint and no height recorded before collapsing, e.g. the panel started
        // collapsed and never had a measured height.
        if (restore <= 0)
        {
            restore = MeasureNaturalHeight();
            // A failed or empty measurement stays zero, so the next restore measures again instead
            // of reusing it.
            if (restore > 0) _expandedHeight = restore;
        }

        if (animate && restore > 0)
        {
            AnimateHeight(CollapsedHeight, restore, () =>
            {
                // A collapse may have begun before this restore animation finished; the stale
                // completion must not then clear the height or alignment the collapse has set.
                if (_heightCollapsed) return;
                BeginAnimation(FrameworkElement.HeightProperty, null);
                ClearValue(FrameworkElement.HeightProperty);
                VerticalAlignment = _originalVerticalAlignment;
                RaiseHeightTransitionCompleted();
            });
        }
        else
        {
            BeginAnimation(FrameworkElement.HeightProperty, null);
            ClearValue(FrameworkElement.HeightProperty);
            VerticalAlignment = _originalVerticalAlignment;
            RaiseHeightTransitionCompleted();
        }
    }

    private void RaiseHeightTransitionCompleted() =>
        HeightTransitionCompleted?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Temporarily clears the current height (and animation) so the content
    /// measures at its natural height rather than the collapsed height.
    /// </summary>
    private double MeasureNaturalHeight()
    {
        double previousHeight = Height;
        double previousWidth = Width;
        var previousAlignment = VerticalAlignment;
        // In Width-collapse mode the panel may still be at its collapsed width,
        // so measure at ExpandedWidth there; otherwise use the actual width.
        double measureWidth = CollapseMode == CollapseMode.Width
            ? ExpandedWidth
            : (ActualWidth > 0 ? ActualWidth : ExpandedWidth);

        try
        {
            // Clear a leftover hinted/animated height so its net layout
            // effect is undone before measuring the natural height.
            BeginAnimation(FrameworkElement.HeightProperty, null);
            ClearValue(FrameworkElement.HeightProperty);
            // The collapsed state pins alignment to Bottom, so the measure uses the alignment the
            // parent layout will see after restore.
            VerticalAlignment = _originalVerticalAlignment;
            // The panel's own collapsed Width would clamp the measure, so widen it for the probe.
            if (CollapseMode == CollapseMode.Width)
            {
                BeginAnimation(FrameworkElement.WidthProperty, null);
                Width = measureWidth;
            }

            Measure(new Size(measureWidth, double.PositiveInfinity));
            double natural = DesiredSize.Height;

            // Restoring the earlier height and alignment keeps this probe free of side effects;
            // InvalidateMeasure then replaces the desired size left by the unbounded measure.
            Height = previousHeight;
            if (CollapseMode == CollapseMode.Width) Width = previousWidth;
            VerticalAlignment = previousAlignment;
            InvalidateMeasure();
            return natural;
        }
        catch
        {
            // If anything goes wrong guessing the natural height, restore
            // whatever layout we were at rather than leaving the panel stuck.
            Height = previousHeight;
            if (CollapseMode == CollapseMode.Width) Width = previousWidth;
            VerticalAlignment = previousAlignment;
            return 0;
        }
    }

    private void CaptureOriginalAlignment()
    {
        // Only the first capture counts, so alignment pinned by this control is never taken as the
        // original.
        if (_alignmentCaptured) return;
        _originalVerticalAlignment = VerticalAlignment;
        _alignmentCaptured = true;
    }

    private void AnimateHeight(double from, double to, Action? completed)
    {
        var animation = new DoubleAnimation(from, to, AnimationDuration)
        {
            EasingFunction = new CircleEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd,
        };
        if (completed != null) animation.Completed += (_, _) => completed();
        BeginAnimation(FrameworkElement.HeightProperty, animation);

        // Setting the local value to the target keeps Height correct once the held animation is
        // later removed with BeginAnimation(null).
        Height = to;
    }
}

/// <summary>
/// Which edge the panel's expand/collapse control hugs; the content's scale transform
/// anchors to the opposite edge (see <see cref="CollapseMode.RenderTransform"/>).
/// </summary>
public enum ToggleSide
{
    /// <summary>Control on the left; scale anchor at x = 1.</summary>
    Left,

    /// <summary>Control on the right; scale anchor at x = 0.</summary>
    Right
}

/// <summary>How the panel's width change between expanded/collapsed is realized.</summary>
public enum CollapseMode
{
    /// <summary>Animates the panel's own <see cref="FrameworkElement.Width"/>; works in any parent layout.</summary>
    Width,

    /// <summary>Animates a <see cref="ScaleTransform"/> instead, leaving <see cref="FrameworkElement.Width"/>
    /// untouched; smoother, but the content visibly scales while collapsed.</summary>
    RenderTransform
}
