/*
 * Provides a side panel that switches between an expanded and a collapsed width with an eased
 * animation, driven by the two-way-bindable IsExpanded property. In Width mode the control's own
 * Width is animated, so the parent layout is measured again on every frame. In RenderTransform
 * mode the control keeps its size, and only the template part PART_ContentWrapper is scaled
 * horizontally and faded. OnApplyTemplate caches that wrapper and, in RenderTransform mode,
 * installs the scale transform that OnIsExpandedChanged later animates. In Width mode, OnLoaded
 * sets the first Width without animating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MotionHost.Controls;

/// <summary>
/// Picks which edge of the wrapper is the scaling pivot in OnApplyTemplate: Right keeps the right
/// edge fixed and Left keeps the left edge fixed.
/// </summary>
public enum ToggleSide
{
  Right,
  Left
}

/// <summary>
/// Read once when the template is applied and again on each IsExpanded change; the scale transform
/// exists only if RenderTransform was the mode when the template was applied.
/// </summary>
public enum CollapseMode
{
  Width,
  RenderTransform
}
/// <summary>
/// 侧边栏折叠/展开控件
/// </summary>
public class CollapsibleSidePanel : ContentControl
{

  /// <summary>
  /// 是否展开
  /// </summary>
  public static readonly DependencyProperty IsExpandedProperty =
      DependencyProperty.Register("IsExpanded", typeof(bool), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedChanged));

  public bool IsExpanded
  {
    get => (bool)GetValue(IsExpandedProperty);
    set => SetValue(IsExpandedProperty, value);
  }

  /// <summary>
  /// 展开状态下的宽度
  /// </summary>
  public static readonly DependencyProperty ExpandedWidthProperty =
      DependencyProperty.Register("ExpandedWidth", typeof(double), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(500.0));

  public double ExpandedWidth
  {
    get => (double)GetValue(ExpandedWidthProperty);
    set => SetValue(ExpandedWidthProperty, value);
  }

  /// <summary>
  /// 折叠状态下的宽度,设置为0将完全隐藏
  /// </summary>
  public static readonly DependencyProperty CollapsedWidthProperty =
      DependencyProperty.Register("CollapsedWidth", typeof(double), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(16.0));

  public double CollapsedWidth
  {
    get => (double)GetValue(CollapsedWidthProperty);
    set => SetValue(CollapsedWidthProperty, value);
  }

  /// <summary>
  /// 动画持续时间
  /// </summary>
  public static readonly DependencyProperty AnimationDurationProperty =
      DependencyProperty.Register("AnimationDuration", typeof(Duration), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(new Duration(TimeSpan.FromSeconds(0.3))));

  public Duration AnimationDuration
  {
    get => (Duration)GetValue(AnimationDurationProperty);
    set => SetValue(AnimationDurationProperty, value);
  }

  /// <summary>
  /// 圆角半径
  /// </summary>
  public static readonly DependencyProperty CornerRadiusProperty =
      DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(new CornerRadius(0)));

  public CornerRadius CornerRadius
  {
    get => (CornerRadius)GetValue(CornerRadiusProperty);
    set => SetValue(CornerRadiusProperty, value);
  }

  /// <summary>
  /// 折叠按钮位置(内边: toggle 在图表一侧;外边: toggle 在屏幕外缘一侧)
  /// </summary>
  public static readonly DependencyProperty ToggleSideProperty =
      DependencyProperty.Register("ToggleSide", typeof(ToggleSide), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(ToggleSide.Right));

  public ToggleSide ToggleSide
  {
    get => (ToggleSide)GetValue(ToggleSideProperty);
    set => SetValue(ToggleSideProperty, value);
  }

  /// <summary>
  /// 折叠实现方式(Width: 真实重排；RenderTransform: 水平缩放但不触发父级布局重排)
  /// </summary>
  public static readonly DependencyProperty CollapseModeProperty =
      DependencyProperty.Register("CollapseMode", typeof(CollapseMode), typeof(CollapsibleSidePanel),
          new FrameworkPropertyMetadata(CollapseMode.Width));

  public CollapseMode CollapseMode
  {
    get => (CollapseMode)GetValue(CollapseModeProperty);
    set => SetValue(CollapseModeProperty, value);
  }

  /// <summary>
  /// If the template has no element with this name, _wrapper stays null, and RenderTransform-mode
  /// changes do nothing.
  /// </summary>
  private const string PartContentWrapper = "PART_ContentWrapper";

  /// <summary>
  /// Both fields stay null until OnApplyTemplate finds the wrapper, and _scale is created only in
  /// RenderTransform mode.
  /// </summary>
  private FrameworkElement? _wrapper;
  private ScaleTransform? _scale;

  static CollapsibleSidePanel()
  {
    // Makes WPF look up the theme style keyed by this type, which supplies the template that
    // contains PART_ContentWrapper.
    DefaultStyleKeyProperty.OverrideMetadata(typeof(CollapsibleSidePanel),
        new FrameworkPropertyMetadata(typeof(CollapsibleSidePanel)));
  }

  public CollapsibleSidePanel()
  {
    // OnLoaded removes itself, so the first-frame width alignment runs once even if Loaded fires
    // again after the control is re-added to the tree.
    Loaded += OnLoaded;
  }

  public override void OnApplyTemplate()
  {
    base.OnApplyTemplate();
    _wrapper = GetTemplateChild(PartContentWrapper) as FrameworkElement;
    if (_wrapper == null) return;

    // Pivot 在 toggle 一侧的边缘，保证水平缩放时贴着控件的固定边(toggle 一侧不动)
    _wrapper.RenderTransformOrigin = ToggleSide == ToggleSide.Right
        ? new Point(1, 0.5)
        : new Point(0, 0.5);

    if (CollapseMode != CollapseMode.RenderTransform) return;

    // RenderTransform 模式：控件本身保持恒定尺寸，仅给内容包装一层 ScaleX
    // 避免触发 SideBar 的 GridLength 重算与背后 MainContent 的 measure
    _scale = new ScaleTransform(IsExpanded ? 1 : 0, 1);
    _wrapper.RenderTransform = _scale;
    // Opacity starts out matching ScaleX, so a panel created collapsed begins both invisible and
    // zero-width with no fade on first show.
    _wrapper.Opacity = IsExpanded ? 1 : 0;
  }

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    Loaded -= OnLoaded;
    // In RenderTransform mode the initial state is already set in OnApplyTemplate, so nothing is
    // done here.
    if (CollapseMode != CollapseMode.Width) return;

    // Width 模式：首帧一次性对齐状态(消除首帧闪)；其余时刻由 OnIsExpandedChanged 驱动
    BeginAnimation(WidthProperty, null);
    // Clearing the animation first makes the local value take effect. For example, with the
    // defaults and IsExpanded true, Width becomes 500.
    Width = IsExpanded ? ExpandedWidth : CollapsedWidth;
  }

  private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    var panel = (CollapsibleSidePanel)d;
    bool newExpanded = (bool)e.NewValue;
    // 缓动入→柔顺；缓动出→轻量级响应
    var easing = new CircleEase { EasingMode = EasingMode.EaseOut };

    // Both branches use the same EaseOut circle easing and HoldEnd, so the animated value stays at
    // its target after the animation ends and overrides any local value.
    if (panel.CollapseMode == CollapseMode.RenderTransform)
    {
      // 仅动画 render transform：scale + opacity，面板自身尺寸与父级布局都不参与
      if (panel._scale == null || panel._wrapper == null) return;
      // No From is given, so each animation starts from the current animated value; toggling
      // mid-way reverses from where the scale reached instead of jumping.
      panel._scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
      {
        To = newExpanded ? 1 : 0,
        Duration = panel.AnimationDuration,
        EasingFunction = easing,
        FillBehavior = FillBehavior.HoldEnd
      });
      // The wrapper fades together with the scale; with the default duration, both run for 0.3
      // seconds.
      panel._wrapper.BeginAnimation(OpacityProperty, new DoubleAnimation
      {
        To = newExpanded ? 1 : 0,
        Duration = panel.AnimationDuration,
        EasingFunction = easing,
        FillBehavior = FillBehavior.HoldEnd
      });
    }
    else
    {
      // With the defaults, collapsing targets 16 and expanding targets 500; a CollapsedWidth of 0
      // hides the panel entirely.
      double to = newExpanded ? panel.ExpandedWidth : panel.CollapsedWidth;
      // Width 尚未定过值(NaN)就先 begin 一个会因为 NaN 计算崩的动画，会把后续 Width WPF
      // 可能进入的非法态固定住，导致后续 assignment 一直抛 NRE。
      if (double.IsNaN(panel.Width))
      {
        // Any held animation is removed, and the target is assigned directly, so the first change
        // on an unset Width jumps rather than animates.
        panel.BeginAnimation(WidthProperty, null);
        panel.Width = to;
        return;
      }
      // Width now holds a number, so the animation runs from the current width, even
      // mid-animation, to the target.
      panel.BeginAnimation(WidthProperty, new DoubleAnimation
      {
        To = to,
        Duration = panel.AnimationDuration,
        EasingFunction = easing,
        FillBehavior = FillBehavior.HoldEnd
      });
    }
  }
}
