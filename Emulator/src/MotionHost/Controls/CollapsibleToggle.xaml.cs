/*
 * Defines two enums: how a toggle collapses, and which side it sits on.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionHost.Controls;

public enum CollapseMode { Width, RenderTransform }
public enum ToggleSide { Right, Left }
