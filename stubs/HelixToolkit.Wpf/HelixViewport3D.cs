// Stands in for the HelixToolkit.Wpf package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>
/// A WPF <see cref="Viewport3D"/> with a perspective camera and a white key light plus ambient
/// light, so lit materials show. Dragging with the mouse action of <see cref="RotateGesture"/>
/// orbits the camera around the point it looks at, dragging with that of
/// <see cref="PanGesture"/> moves it sideways, and the wheel moves it closer or further.
/// </summary>
[ContentProperty(nameof(Children))]
public class HelixViewport3D : FrameworkElement
{
    private readonly Border _border;
    private readonly Viewport3D _viewport = new();
    private Drag _drag;
    private Point _lastPoint;

    private enum Drag { None, Rotate, Pan }

    public HelixViewport3D()
    {
        _viewport.Camera = new PerspectiveCamera(new Point3D(0, -10, 10), new Vector3D(0, 10, -10), new Vector3D(0, 0, 1), 45);
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(80, 80, 80)));
        lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));
        _viewport.Children.Add(new ModelVisual3D { Content = lights });
        // A transparent background makes the whole area take mouse input, not only the models.
        _border = new Border { Background = Brushes.Transparent, Child = _viewport };
        AddVisualChild(_border);
        AddLogicalChild(_border);
    }

    public ProjectionCamera Camera
    {
        get => (ProjectionCamera)_viewport.Camera;
        set => _viewport.Camera = value;
    }

    /// <summary>The visuals of the scene; the first one holds the lights.</summary>
    public Visual3DCollection Children => _viewport.Children;

    /// <summary>
    /// Whether rotation keeps a fixed centre; this stand-in always orbits around the point the
    /// camera looks at.
    /// </summary>
    public bool FixedRotationPointEnabled { get; set; }

    public MouseGesture RotateGesture { get; set; } = new(MouseAction.RightClick);

    public MouseGesture PanGesture { get; set; } = new(MouseAction.RightClick, ModifierKeys.Shift);

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
        => index == 0 ? _border : throw new ArgumentOutOfRangeException(nameof(index));

    protected override System.Collections.IEnumerator LogicalChildren => new[] { _border }.GetEnumerator();

    protected override Size MeasureOverride(Size availableSize)
    {
        _border.Measure(availableSize);
        return _border.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _border.Arrange(new Rect(finalSize));
        return finalSize;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        MouseAction action = e.ChangedButton switch
        {
            MouseButton.Left => MouseAction.LeftClick,
            MouseButton.Right => MouseAction.RightClick,
            MouseButton.Middle => MouseAction.MiddleClick,
            _ => MouseAction.None,
        };
        // The pan gesture is checked first, so a pan with a modifier wins over a rotate on the
        // same button.
        _drag = Matches(PanGesture, action) ? Drag.Pan : Matches(RotateGesture, action) ? Drag.Rotate : Drag.None;
        if (_drag != Drag.None)
        {
            _lastPoint = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!IsMouseCaptured)
            return;
        Point point = e.GetPosition(this);
        Vector delta = point - _lastPoint;
        _lastPoint = point;
        if (_drag == Drag.Pan)
            Pan(delta);
        else if (_drag == Drag.Rotate)
            Rotate(delta);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
            _drag = Drag.None;
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch moves the camera a tenth of the way towards (or away from) its target.
        double factor = e.Delta > 0 ? 0.9 : 1 / 0.9;
        Point3D target = Camera.Position + Camera.LookDirection;
        Camera.LookDirection *= factor;
        Camera.Position = target - Camera.LookDirection;
        e.Handled = true;
    }

    private static bool Matches(MouseGesture? gesture, MouseAction action)
        => gesture is not null && gesture.MouseAction == action && gesture.Modifiers == Keyboard.Modifiers;

    // Half a degree a pixel: horizontal drags turn around the up direction, vertical ones around
    // the camera's right direction.
    private void Rotate(Vector delta)
    {
        Point3D target = Camera.Position + Camera.LookDirection;
        Vector3D up = Camera.UpDirection;
        Vector3D right = Vector3D.CrossProduct(Camera.LookDirection, up);
        if (right.LengthSquared < 1e-12)
            return;
        right.Normalize();
        var rotation = new Transform3DGroup();
        rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(up, -delta.X * 0.5)));
        rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(right, -delta.Y * 0.5)));
        Vector3D look = rotation.Transform(Camera.LookDirection);
        Camera.LookDirection = look;
        Camera.UpDirection = rotation.Transform(up);
        Camera.Position = target - look;
    }

    // The scene moves with the mouse: a drag across the whole width moves it by the distance to
    // the target.
    private void Pan(Vector delta)
    {
        Vector3D up = Camera.UpDirection;
        Vector3D right = Vector3D.CrossProduct(Camera.LookDirection, up);
        if (right.LengthSquared < 1e-12 || ActualWidth <= 0)
            return;
        right.Normalize();
        Vector3D screenUp = Vector3D.CrossProduct(right, Camera.LookDirection);
        screenUp.Normalize();
        double scale = Camera.LookDirection.Length / ActualWidth;
        Camera.Position += (-delta.X * right + delta.Y * screenUp) * scale;
    }
}
