/*
 * Registers an attached double AngleX on any UIElement, defaulting to 0, whose changes trigger a
 * re-render; the static accessors read and write it.
 */
using System.Windows;

namespace MotionHost.Controls;

public static class AngleHelper
{
    public static double GetAngleX(UIElement target) => (double)target.GetValue(AngleXProperty);
    public static void SetAngleX(UIElement target, double value) => target.SetValue(AngleXProperty, value);

    /// <summary>
    /// The default is written 0.0 because WPF rejects a default whose type differs from the
    /// registered double type.
    /// </summary>
    public static readonly DependencyProperty AngleXProperty =
        DependencyProperty.RegisterAttached("AngleX", typeof(double), typeof(AngleHelper),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
}
