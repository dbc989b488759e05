/*
 * Renders a six-degree-of-freedom motion platform in a HelixToolkit viewport: a fixed base frame,
 * a moving top table, six actuators, an optional turntable with a marker, and world axes.
 * InitStructure hands the platform dimensions to StructureData and then rebuilds every model on
 * the application dispatcher from hard-coded template coordinates. The six actuators come from
 * rotating or mirroring one template, and the base and table are sized from where actuators 0–2
 * put their hinges. SetPose only stores a changed pose and raises a refresh flag. While the
 * control is loaded, a CompositionTarget.Rendering handler consumes that flag through RefreshPose,
 * which moves the table and turntable and swings each actuator's parts about their hinges, and the
 * same handler plays the camera-reset animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using MotionHost.Core.kinematic;
using ValteNo.CommonModule;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace MotionHost.ThreeD;

/// <summary>
/// SixDof3DView.xaml 的交互逻辑
/// </summary>
public partial class SixDof3DView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Bindable flag registered with a default of false and the static ShowFrameRatePropertyChanged
    /// callback.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ShowFrameRateProperty =
        System.Windows.DependencyProperty.Register(nameof(ShowFrameRate), typeof(bool), typeof(SixDof3DView),
            new System.Windows.PropertyMetadata(false, ShowFrameRatePropertyChanged));

    /// <summary>
    /// Holds the dimensions passed to InitStructure. The builders read its hinge arrays (XSI, YSI,
    /// XMI, YMI at entry 3) and ActuatorShortest, and RefreshPose reads ZopTableZMiddle on every
    /// refresh, so InitStructure fills it before any model is built.
    /// </summary>
    public StructureData StructureData { get; } = new();

    /// <summary>
    /// π/180 here and 180/π below, as float constants for converting between degrees and radians.
    /// </summary>
    public const float DegToRad = 0.017453292f;
    public const float RadToDeg = 57.295776f;
    /// <summary>
    /// Current pose as last accepted by SetPose. The private setters leave SetPose as the only
    /// writer, and RefreshPose reads all seven values when it builds the transforms.
    /// </summary>
    public float Roll { get; private set; }
    public float Pitch { get; private set; }
    public float Yaw { get; private set; }
    public float Surge { get; private set; }
    public float Sway { get; private set; }
    public float Heave { get; private set; }
    /// <summary>
    /// Turntable rotation. RefreshPose applies it negated and before the table's own transform, so
    /// the turntable turns about the table's axis even while the table is tilted.
    /// </summary>
    public float TurntableAngle { get; private set; }

    /// <summary>
    /// Set together with _cameraAnimationStartTime by ResetCameraWithAnimation. The rendering
    /// handler samples the animations while this is true and clears it once more than 700 ms of
    /// wall-clock time have passed.
    /// </summary>
    private bool _isCameraAnimationRunning;
    private DateTime _cameraAnimationStartTime;
    /// <summary>
    /// One animation per camera scalar: slots 0–2 drive LookDirection X, Y and Z, slots 3–5 drive
    /// UpDirection, and slots 6–8 drive Position.
    /// </summary>
    private readonly DoubleAnimation[] _daArray = new DoubleAnimation[9];

    // 常量定义
    private const double LookDirectionX = 3572.16;
    /// <summary>
    /// With LookDirectionX above, these nine constants define the home view: ResetCamera assigns
    /// them directly and ResetCameraWithAnimation uses them as targets. The camera sits at negative
    /// X and Y and positive Z, looking toward +X and +Y and downward. The up vector is close to
    /// unit length (about 1.001) and nearly perpendicular to the look direction: the look length is
    /// about 5657, while their dot product is only about 17.
    /// </summary>
    private const double LookDirectionY = 3389.85;
    private const double LookDirectionZ = -2783.37;
    private const double UpDirectionX = 0.36;
    private const double UpDirectionY = 0.34;
    private const double UpDirectionZ = 0.87;
    private const double PositionX = -5911.5;
    private const double PositionY = -5700.07;
    private const double PositionZ = 5100.25;
    /// <summary>
    /// Holds every built-in part plus anything InitExtModels adds, and is assigned as
    /// _mainModelVisual3D's Content. InitModels clears and refills this same instance on each
    /// rebuild instead of replacing it, so the turntable membership kept by HideOrShowTurntable has
    /// to be restored after every rebuild.
    /// </summary>
    private readonly Model3DGroup _ra = new();
    /// <summary>
    /// Filled in index order by InitActuators. Slots stay null until the first InitStructure, which
    /// is why RefreshPose checks for null. InitBase and InitTopTable read slots 0–2, so they depend
    /// on InitActuators having run first.
    /// </summary>
    private readonly Actuator[] _actuators = new Actuator[6];
    /// <summary>
    /// This field and _turntablePointModel start as empty groups, so HideOrShowTurntable and
    /// RefreshPose have objects to work on before InitStructure. InitTurntable replaces both with
    /// real geometry on each rebuild.
    /// </summary>
    private Model3D _turntableModel = new Model3DGroup();
    private Model3D _turntablePointModel = new Model3DGroup();
    /// <summary>
    /// The table group that RefreshPose moves with the pose; InitTopTable assigns it.
    /// </summary>
    private Model3D _topTableModel = new Model3DGroup();
    /// <summary>
    /// Axis labels. InitAxisGroup replaces all three on each rebuild and adds them to
    /// _mainModelVisual3D's children, because billboard text is a Visual3D and cannot sit inside a
    /// Model3DGroup.
    /// </summary>
    private BillboardTextVisual3D _labelX = new();
    private BillboardTextVisual3D _labelY = new();
    private BillboardTextVisual3D _labelZ = new();
    /// <summary>
    /// Root visual of the platform. Its Content is _ra, and its Children hold the axis labels and
    /// the actuator number labels. InitModels clears those children before rebuilding, and the
    /// viewport keeps this one readonly instance for the control's lifetime.
    /// </summary>
    private readonly ModelVisual3D _mainModelVisual3D = new();
    
    /// <summary>
    /// Sets up only the viewport, camera and origin marker; platform geometry appears once
    /// InitStructure is called.
    /// </summary>
    public SixDof3DView()
    {
        InitializeComponent();
        #region 添加一个小球表示原点
        // A red sphere of radius 25 marks the world origin. It is added straight to the viewport
        // rather than to _ra, so rebuilds never remove it.
        var meshBuilder = new MeshBuilder(true, true, false);
        var center = new Point3D(0, 0, 0);
        const double radius = 25;
        meshBuilder.AddSphere(center, radius);
        var redMaterial = Materials.Red;
        var redSphereGeometry = meshBuilder.ToMesh();
        var boxModel = new GeometryModel3D(redSphereGeometry, redMaterial);
        var modelVisual3D = new ModelVisual3D { Content = boxModel };
        #endregion

        // Rotation turns about a fixed point; the rotate gesture is bound to the right mouse
        // button and panning to the left.
        ViewPort3d.FixedRotationPointEnabled = true;
        ViewPort3d.RotateGesture = new MouseGesture(MouseAction.RightClick); 
        ViewPort3d.PanGesture = new MouseGesture(MouseAction.LeftClick); 
        
        ViewPort3d.Children.Add(modelVisual3D);
        ViewPort3d.Children.Add(_mainModelVisual3D);
        
        // Puts the camera at the home view immediately, without animation.
        ResetCamera();

        // The per-frame handler is attached only while the control is loaded.
        // CompositionTarget.Rendering is a static event, so a handler left attached would keep
        // this control reachable and keep running after the control leaves the visual tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    /// <summary>
    /// Pairs with OnLoaded: a control that is loaded again simply re-attaches the handler.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
    }

    public bool ShowFrameRate
    {
        get => (bool)GetValue(ShowFrameRateProperty);
        set => SetValue(ShowFrameRateProperty, value);
    }

    private static void ShowFrameRatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    // ReSharper disable once InconsistentNaming
    private static readonly Lazy<Dictionary<string, Material>> MaterialsCache = new(BuildMaterials);

    /// <summary>
    /// 根据传入的six_dof参数进行初始化，这些参数可以从框架系统中获取，也可以从VPT系统中获取
    /// </summary>
    public void InitStructure(float baseLongSide, float baseShortSide, float motionLongSide, float motionShortSide,
        float actuatorShortest, float actuatorLongest, float[] hingesRad)
    {
        // StructureData is filled on the caller's thread before any model is built, because every
        // builder reads its dimensions.
        StructureData.Init(baseLongSide, baseShortSide, motionLongSide, motionShortSide, actuatorShortest, actuatorLongest,hingesRad);
        // Model building goes through the application dispatcher because the WPF scene objects
        // belong to the UI thread. Invoke waits until the rebuild finishes, and an exception
        // thrown there comes back to the caller.
        Application.Current.Dispatcher.Invoke(() =>
        {
            _mainModelVisual3D.Content = InitModels();
            // InitModels clears _ra, which drops the turntable parts, and InitTurntable builds new
            // ones without adding them. This call is therefore what puts the fresh turntable back
            // when IsTurntableVisible is true.
            HideOrShowTurntable();
        });
        // Raised after the rebuild, so the next rendered frame applies the current pose again;
        // InitModels has already applied it once through RefreshPose.
        _needRefresh = true;
    }

    /// <summary>
    /// Turntable visibility. Changing it adds or removes the turntable and its marker at once
    /// through IsTurntableVisiblePropertyChanged.
    /// </summary>
    public bool IsTurntableVisible
    {
        get => (bool)GetValue(IsTurntableVisibleProperty);
        set => SetValue(IsTurntableVisibleProperty, value);
    }

    /// <summary>
    /// Optional hook that InitModels calls on the dispatcher thread with the rebuilt _ra, after the
    /// built-in parts and before the pose is applied. Models it adds are cleared with everything
    /// else on the next rebuild, and RefreshPose assigns them no transform.
    /// </summary>
    public Action<Model3DGroup>? InitExtModels { get; set; }

    /// <summary>
    /// Defaults to false, so the turntable stays out of the scene until this is set.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IsTurntableVisibleProperty =
        System.Windows.DependencyProperty.Register(nameof(IsTurntableVisible), typeof(bool), typeof(SixDof3DView),
            new System.Windows.PropertyMetadata(false, IsTurntableVisiblePropertyChanged));

    private static void IsTurntableVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback is static; the type check recovers the view whose property changed and
        // ignores any other object.
        if (d is SixDof3DView view)
        {
            view.HideOrShowTurntable();
        }
    }

    /// <summary>
    /// Keeps _ra's membership in step with IsTurntableVisible. The Contains checks make repeated
    /// calls idempotent: showing twice never adds a model twice, and hiding when already hidden
    /// removes nothing. It acts on whatever objects the two fields hold, which are empty
    /// placeholder groups before the first InitStructure.
    /// </summary>
    private void HideOrShowTurntable()
    {
        if (IsTurntableVisible)
        {
            if (!_ra.Children.Contains(_turntableModel))
            {
                _ra.Children.Add(_turntableModel);
            }

            if (!_ra.Children.Contains(_turntablePointModel))
            {
                _ra.Children.Add(_turntablePointModel);
            }
        }
        else
        {
            if (_ra.Children.Contains(_turntableModel))
            {
                _ra.Children.Remove(_turntableModel);
            }

            if (_ra.Children.Contains(_turntablePointModel))
            {
                _ra.Children.Remove(_turntablePointModel);
            }
        }
    }

    /// <summary>
    /// Starts a 700 ms move from wherever the user left the camera back to the home view. Nothing
    /// moves here: the method only records nine animations and the start time, and the rendering
    /// handler does the sampling. Calling it again mid-animation restarts from the camera's
    /// current, partly moved values.
    /// </summary>
    public void ResetCameraWithAnimation()
    {
        // 初始化过渡动画
        _daArray[0] = new DoubleAnimation(
            ViewPort3d.Camera.LookDirection.X,
            LookDirectionX, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        // Like slot 0 above, every slot runs from the live camera value to its home constant over
        // 700. Each eases t through DoubleAnimation.CubicEaseOut with the fixed arguments 0, 1 and
        // 1.
        _daArray[1] = new DoubleAnimation(
            ViewPort3d.Camera.LookDirection.Y,
            LookDirectionY, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[2] = new DoubleAnimation(
            ViewPort3d.Camera.LookDirection.Z,
            LookDirectionZ, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[3] = new DoubleAnimation(
            ViewPort3d.Camera.UpDirection.X,
            UpDirectionX, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[4] = new DoubleAnimation(
            ViewPort3d.Camera.UpDirection.Y,
            UpDirectionY, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[5] = new DoubleAnimation(
            ViewPort3d.Camera.UpDirection.Z,
            UpDirectionZ, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[6] = new DoubleAnimation(
            ViewPort3d.Camera.Position.X,
            PositionX, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[7] = new DoubleAnimation(
            ViewPort3d.Camera.Position.Y,
            PositionY, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        _daArray[8] = new DoubleAnimation(
            ViewPort3d.Camera.Position.Z,
            PositionZ, 700)
        {
            Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
        };
        // Progress is measured in wall-clock milliseconds from this moment rather than in frames,
        // so the move lasts 700 ms whatever the frame rate.
        _cameraAnimationStartTime = DateTime.Now;
        _isCameraAnimationRunning = true;
    }

    /// <summary>
    /// Writes the home view directly. It runs at construction and at the end of the animation, so
    /// the final camera is exactly these constants rather than the last sampled values.
    /// </summary>
    private void ResetCamera()
    {
        ViewPort3d.Camera.LookDirection = new Vector3D(LookDirectionX, LookDirectionY, LookDirectionZ);
        ViewPort3d.Camera.UpDirection = new Vector3D(UpDirectionX, UpDirectionY, UpDirectionZ);
        ViewPort3d.Camera.Position = new Point3D(PositionX, PositionY, PositionZ);
    }

    /// <summary>
    /// Dirty flag between the pose writers and the render loop. SetPose and InitStructure set it,
    /// and RefreshPose clears it first. As a result, at most one refresh runs per frame however
    /// many poses arrive in between.
    /// </summary>
    private bool _needRefresh;

    #region 建模部分

    /// <summary>
    /// Rebuilds the whole scene into _ra and returns it for use as Content. Order matters:
    /// InitActuators must run first, because InitBase and InitTopTable size themselves from the
    /// hinges of actuators 0–2. Clearing _mainModelVisual3D's children drops the old labels and
    /// number texts, which the builders add again. Any exception is written to the console and
    /// rethrown unchanged.
    /// </summary>
    private Model3DGroup InitModels()
    {
        try
        {
            _ra.Children.Clear();
            _mainModelVisual3D.Children.Clear();
            // MaterialsCache is a static Lazy, so BuildMaterials runs once, on first use by any
            // view, and every view then shares the same material instances.
            var materialDic = MaterialsCache.Value;
            InitActuators(materialDic);
            InitBase(materialDic);
            InitTopTable(materialDic);
            InitTurntable(materialDic);
            // The axis group, like the base, never gets a transform from RefreshPose, so the axes
            // stay fixed in world space.
            _ra.Children.Add(InitAxisGroup());

            InitExtModels?.Invoke(_ra);

            // Applying the pose here makes a rebuild show the current pose at once, not the
            // unposed template layout.
            RefreshPose();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }

        return _ra;
    }

    // ReSharper disable once InconsistentNaming
    private static Dictionary<string, Material> BuildMaterials()
    {
        // Maps part names to materials. The builders look keys up with the indexer, so a missing
        // key throws KeyNotFoundException during a rebuild, and Add throws on a duplicate key.
        // Materials this method creates itself are frozen because the table is static and shared
        // by every view; a frozen WPF Freezable is read-only and may be used from any thread.
        var materialDic = new Dictionary<string, Material>();

        // Dark grey (60, 60, 60) used as emissive, diffuse and specular (power 100) at once; one
        // frozen group serves all six hinge and motor keys below.
        var blackBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60));
        var blackMaterialGroup = new MaterialGroup();
        blackMaterialGroup.Children.Add(new EmissiveMaterial(blackBrush));
        blackMaterialGroup.Children.Add(new DiffuseMaterial(blackBrush));
        blackMaterialGroup.Children.Add(new SpecularMaterial(blackBrush, 100d));
        blackMaterialGroup.Freeze();
        materialDic.Add("LowerHingeShaft", blackMaterialGroup);
        materialDic.Add("Motor", blackMaterialGroup);
        materialDic.Add("UpperHingeFork", blackMaterialGroup);
        materialDic.Add("UpperHingeShaft", blackMaterialGroup);
        materialDic.Add("UpperHingeBase", blackMaterialGroup);
        materialDic.Add("LowerHingeBase", blackMaterialGroup);

        // Lighter grey 160 for the actuator base, built from the same three layers.
        var grayBrush = new SolidColorBrush(Color.FromRgb(160, 160, 160));
        var grayMaterialGroup = new MaterialGroup();
        grayMaterialGroup.Children.Add(new EmissiveMaterial(grayBrush));
        grayMaterialGroup.Children.Add(new DiffuseMaterial(grayBrush));
        grayMaterialGroup.Children.Add(new SpecularMaterial(grayBrush, 100d));
        grayMaterialGroup.Freeze();
        materialDic.Add("ActuatorBase", grayMaterialGroup);

        // The pushrod layers a plain grey diffuse with two white specular highlights of power 80
        // and 40.
        var pushrodMaterialGroup = new MaterialGroup();
        pushrodMaterialGroup.Children.Add(
            new DiffuseMaterial(new SolidColorBrush(Colors.Gray)));
        pushrodMaterialGroup.Children.Add(
            new SpecularMaterial(new SolidColorBrush(Colors.White), 80));
        pushrodMaterialGroup.Children.Add(
            new SpecularMaterial(new SolidColorBrush(Colors.White), 40));
        pushrodMaterialGroup.Freeze();
        materialDic.Add("Pushrod", pushrodMaterialGroup);

        // The shell's blue (59, 130, 246) comes from HelixToolkit's MaterialHelper, with 0.4 and
        // 20 passed as given.
        var bluerod1Material =
            MaterialHelper.CreateMaterial(
                new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                0.4,
                20);
        materialDic.Add("ActuatorShell", bluerod1Material);

        // Only the turntable marker uses this material, which sets it apart from the grey
        // turntable.
        var indianRedMaterial = new DiffuseMaterial(Brushes.IndianRed);
        indianRedMaterial.Freeze();
        materialDic.Add("IndianRed", indianRedMaterial);

        // Grey 150, one frozen group shared by the base frame, the top table and the turntable.
        var tableBrush = new SolidColorBrush(Color.FromRgb(150, 150, 150));
        var tableMaterialGroup = new MaterialGroup();
        tableMaterialGroup.Children.Add(new EmissiveMaterial(tableBrush));
        tableMaterialGroup.Children.Add(new DiffuseMaterial(tableBrush));
        tableMaterialGroup.Children.Add(new SpecularMaterial(tableBrush, 100d));
        tableMaterialGroup.Freeze();
        materialDic.Add("BaseTable", tableMaterialGroup);
        materialDic.Add("TopTable", tableMaterialGroup);
        materialDic.Add("Turntable", tableMaterialGroup);

        return materialDic;
    }

    /// <summary>
    /// Builds the X, Y and Z arrows as one group and, as a side effect, adds three billboard labels
    /// to _mainModelVisual3D. All three arrows start at (0, 0, 82), level with the lower hinges'
    /// template Z of about 82. Each shaft is a cylinder with size 8 and only 4 sides, and each head
    /// is a cone starting at the "loop" coordinate.
    /// </summary>
    private Model3D InitAxisGroup()
    {
        const float arrowLoopX = 320f;
        const float arrowLoopY = 320f;
        const float arrowLoopZ = 402f;
        const float arrowTipX = 350f;
        const float arrowTipY = 350f;
        const float arrowTipZ = 432f;
        const float axisLabelOffsetX = 50f;
        const float axisLabelOffsetY = 50f;
        const float axisLabelOffsetZ = 60f;
        const float axisX = 0f;
        const float axisY = 0f;
        const float axisZ = 82f;
        // Label positions are derived. The X and Y labels sit at 0 + 350 + 50 = 400 along their
        // axes. The Z label sits at 432 + 60 = 492, an absolute height that does not add axisZ.
        const float labelPositionX = axisX + arrowTipX + axisLabelOffsetX;
        const float labelPositionY = axisY + arrowTipY + axisLabelOffsetY;
        const float labelPositionZ = arrowTipZ + axisLabelOffsetZ;
        const float arrowRadius = 8f;
        const float axisSize = 16f;
        const int arrowResolution = 8;
        const float axisLabelFontSize = 36f;
        // Muted red, green and blue for X, Y and Z; the same frozen brush colours both the arrow
        // and its label.
        var colorX = Color.FromRgb(150, 75, 75);
        var colorY = Color.FromRgb(75, 150, 75);
        var colorZ = Color.FromRgb(75, 75, 150);
        var modelGroup = new Model3DGroup();

        // X轴
        SolidColorBrush brushX = new(colorX);
        brushX.Freeze();
        var meshBuilderX = new MeshBuilder();
        meshBuilderX.AddCylinder(new Point3D(axisX, axisY, axisZ), new Point3D(arrowTipX, axisY, axisZ), arrowRadius,
            4);
        // The cone arguments after origin and direction are base 16, tip 0, height 40, both caps
        // and 8 sides. The X head therefore runs from 320 to 360, 10 past the shaft's end at 350.
        meshBuilderX.AddCone(new Point3D(arrowLoopX, axisY, axisZ), new Vector3D(1, 0, 0), axisSize, 0, 40, true,
            true,
            arrowResolution);
        var modelX = new GeometryModel3D(meshBuilderX.ToMesh(), MaterialHelper.CreateMaterial(brushX, 100));
        modelGroup.Children.Add(modelX);

        // Y轴
        SolidColorBrush brushY = new(colorY);
        brushY.Freeze();
        var meshBuilderY = new MeshBuilder();
        meshBuilderY.AddCylinder(new Point3D(axisX, axisY, axisZ), new Point3D(axisX, arrowTipY, axisZ), arrowRadius,
            4);
        meshBuilderY.AddCone(new Point3D(axisX, arrowLoopY, axisZ), new Vector3D(0, 1, 0), axisSize, 0, 40, true,
            true, arrowResolution);
        var modelY = new GeometryModel3D(meshBuilderY.ToMesh(), MaterialHelper.CreateMaterial(brushY, 100));
        modelGroup.Children.Add(modelY);

        // Z轴
        SolidColorBrush brushZ = new(colorZ);
        brushZ.Freeze();
        var meshBuilderZ = new MeshBuilder();
        // The Z shaft is longer: it reaches 432, and its head spans 402 to 442.
        meshBuilderZ.AddCylinder(new Point3D(axisX, axisY, axisZ), new Point3D(axisX, axisY, arrowTipZ),
            arrowRadius, 4);
        meshBuilderZ.AddCone(new Point3D(axisX, axisY, arrowLoopZ), new Vector3D(0, 0, 1), axisSize, 0, 40,
            true,
            true, arrowResolution);
        var modelZ = new GeometryModel3D(meshBuilderZ.ToMesh(), MaterialHelper.CreateMaterial(brushZ, 100));
        modelGroup.Children.Add(modelZ);

        // Labels are new objects on every rebuild; the previous ones were removed when InitModels
        // cleared the children.
        _labelX = new BillboardTextVisual3D
        {
            Text = "X",
            Foreground = brushX,
            FontSize = axisLabelFontSize,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            Position = new Point3D(labelPositionX, axisY, axisZ)
        };
        _mainModelVisual3D.Children.Add(_labelX);

        _labelY = new BillboardTextVisual3D()
        {
            Text = "Y",
            Foreground = brushY,
            FontSize = axisLabelFontSize,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            Position = new Point3D(axisX, labelPositionY, axisZ)
        };
        _mainModelVisual3D.Children.Add(_labelY);

        _labelZ = new BillboardTextVisual3D()
        {
            Text = "Z",
            Foreground = brushZ,
            FontSize = axisLabelFontSize,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            Position = new Point3D(axisX, axisY, labelPositionZ)
        };
        _mainModelVisual3D.Children.Add(_labelZ);

        return modelGroup;
    }

    /// <summary>
    /// Builds the turntable and its marker but adds neither to _ra; HideOrShowTurntable decides
    /// that. Coordinates are table-local, since RefreshPose applies the turn and then the table's
    /// transform.
    /// </summary>
    private void InitTurntable(Dictionary<string, Material> materialDic)
    {
        var meshBuilder = new MeshBuilder();
        var center1 = new Point3D(0, 0, 42.969);
        var center2 = new Point3D(0, 0, 143.119);
        // Two stacked 64-sided cylinders in one mesh: size 573 from z 42.969 to 143.119, then size
        // 750 from there up to 182.819. Front and back faces use the same material.
        meshBuilder.AddCylinder(center1, center2, 573d, 64, true, true);
        var center3 = new Point3D(0, 0, 143.119);
        var center4 = new Point3D(0, 0, 182.819);
        meshBuilder.AddCylinder(center3, center4, 750, 64, true, true);
        var mesh1 = meshBuilder.ToMesh(true);
        _turntableModel = new GeometryModel3D(mesh1, materialDic["Turntable"])
            { BackMaterial = materialDic["Turntable"] };
        // The marker is a 32-sided cylinder of size 40 centred at x ≈ 681.6, running from z ≈
        // 167.2 to 187.2, about 4.4 above the disc's top. Because it sits off the axis, the
        // turntable's rotation shows as the marker moving.
        var meshBuilder2 = new MeshBuilder();
        var center5 = new Point3D(681.63200703, 0, 167.2089902);
        var center6 = new Point3D(681.63200703, 0, 187.209);
        meshBuilder2.AddCylinder(center5, center6, 40d, 32, true, true);
        var mesh2 = meshBuilder2.ToMesh(true);
        _turntablePointModel = new GeometryModel3D(mesh2, materialDic["IndianRed"]);
    }

    /// <summary>
    /// Computes one XY offset for the lower hinges and one for the upper hinges, each equal to
    /// entry 3 of StructureData's hinge arrays minus the template hinge's own XY. For example,
    /// XSI[3] = 150 gives lowerHingeOffset.X = 150 − 125.00037 = 24.99963, so Transform moves the
    /// template lower hinge onto 150 before rotating or mirroring it. The same two offsets serve
    /// all six actuators.
    /// </summary>
    private void InitActuators(Dictionary<string, Material> materialDic)
    {
        var lowerHingeOffset = new Vector2(StructureData.XSI[3], StructureData.YSI[3]);
        var upperHingeOffset = new Vector2(StructureData.XMI[3], StructureData.YMI[3]) -
                               new Vector2(600.00146f, -490.747f);
        // When the structure data equals the template hinge coordinates, both offsets are zero and
        // the template geometry is used exactly as written.
        lowerHingeOffset -= new Vector2(125.00037f, -995.92944f);
        // Each rebuild overwrites all six slots with new actuators.
        for (var i = 0; i < 6; i++)
        {
            _actuators[i] = InitActuator(materialDic, lowerHingeOffset, upperHingeOffset, i);
        }
    }

    /// <summary>
    /// 初始化一个作动器，并附上相关数据。
    /// </summary>
    private Actuator InitActuator(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset,
        Vector2 upperHingeOffset, int index)
    {
        // Builds one actuator from the shared template. Every key point and every mesh goes
        // through Transform with this index's rotation, mirror flag and mirror axis, so points and
        // parts land together. Items that ride on the table (upper hinge, pushrod ends, fork,
        // upper shaft and bracket) use upperHingeOffset; the rest use lowerHingeOffset.
        var actuator = new Actuator();

        // Even indices rotate the template about Z by 0, 2.0943952 (2π/3, 120°) and 4.18879032
        // (4π/3, 240°). Odd indices fall to the default of 0 and are produced by mirroring
        // instead.
        float rz = index switch
        {
            0 => 0f,
            2 => 2.0943952f,
            4 => 4.18879032f,
            _ => 0f
        };
        // Odd indices are mirror copies. The flag also swaps the shaft axis points and flips
        // extrusion signs further down.
        var mirror = index switch
        {
            1 => true,
            3 => true,
            5 => true,
            _ => false
        };
        // The mirror axes are unit vectors at −30°, 90° and 210°, 120° apart, which matches the
        // 120° steps of the rotations. Even indices get Vector2.Zero, which Transform never reads
        // because their mirror flag is false.
        var mirrorAxis = index switch
        {
            1 => new Vector2(0.866f, -0.5f),
            3 => new Vector2(0, 1),
            5 => new Vector2(-0.866f, -0.5f),
            _ => Vector2.Zero
        };

        // These key points are stored in view coordinates after Transform. RefreshPose uses them
        // as pivots and direction references and never overwrites them.
        actuator.UpperHinge = Transform(new Vector3(600.00146f, -490.747f, -114.50013f),
            upperHingeOffset, rz, mirror, mirrorAxis);
        actuator.PistonRodBottomCenter = Transform(new Vector3(293.62524f, -816.591f, -579.2427f),
            upperHingeOffset, rz, mirror, mirrorAxis);
        actuator.PistonRodTopCenter = Transform(new Vector3(557.2498f, -536.2146f, 737.68286f),
            upperHingeOffset, rz, mirror, mirrorAxis);
        // The lower hinge and the shell top use the lower offset, since they sit on the
        // base-mounted side of the actuator.
        actuator.LowerHinge = Transform(new Vector3(125.00037f, -995.92944f, 82.0005f),
            lowerHingeOffset, rz, mirror, mirrorAxis);
        actuator.PistonRodShellTopCenter = Transform(new Vector3(521.62555f, -574.1034f, 683.6431f),
            lowerHingeOffset, rz, mirror, mirrorAxis);
        // Mirroring reverses handedness, so for mirrored actuators the two points of each shaft
        // axis are assigned the other way round. That reverses the axis vectors RefreshPose forms
        // from them, and with them the sign of the cross products it builds.
        if (mirror)
        {
            actuator.UpperJointShaftAxisPoint1 = Transform(new Vector3(398.64966f, -374.49817f, -114.50013f),
                upperHingeOffset, rz, mirror, mirrorAxis);
            actuator.UpperJointShaftAxisPoint2 = Transform(new Vector3(529.7469f, -450.18723f, -114.50013f),
                upperHingeOffset, rz, mirror, mirrorAxis);
            actuator.LowerJointShaftAxisPoint1 = Transform(new Vector3(125.000084f, -1208.43f, 81.99999f),
                lowerHingeOffset, rz, mirror, mirrorAxis);
            actuator.LowerJointShaftAxisPoint2 = Transform(new Vector3(124.99981f, -1041.09f, 81.99999f),
                lowerHingeOffset, rz, mirror, mirrorAxis);
        }
        else
        {
            actuator.UpperJointShaftAxisPoint2 = Transform(new Vector3(398.64966f, -374.49817f, -114.50013f),
                upperHingeOffset, rz, mirror, mirrorAxis);
            actuator.UpperJointShaftAxisPoint1 = Transform(new Vector3(529.7469f, -450.18723f, -114.50013f),
                upperHingeOffset, rz, mirror, mirrorAxis);
            actuator.LowerJointShaftAxisPoint2 = Transform(new Vector3(125.000084f, -1208.43f, 81.99999f),
                lowerHingeOffset, rz, mirror, mirrorAxis);
            actuator.LowerJointShaftAxisPoint1 = Transform(new Vector3(124.99981f, -1041.09f, 81.99999f),
                lowerHingeOffset, rz, mirror, mirrorAxis);
        }

        // The difference of each pair of hole points gives the direction RefreshPose turns onto a
        // computed normal for that shaft.
        actuator.UpperJointShaftHolePoint1 = Transform(new Vector3(592.5201f, -503.70435f, -100.48504f),
            upperHingeOffset, rz, mirror, mirrorAxis);
        actuator.UpperJointShaftHolePoint2 = Transform(new Vector3(607.481f, -477.79202f, -128.51576f), upperHingeOffset,
            rz, mirror, mirrorAxis);
        actuator.LowerJointShaftHolePoint1 = Transform(new Vector3(107.884056f, -995.9325f, 93.28271f),
            lowerHingeOffset,
            rz, mirror, mirrorAxis);
        actuator.LowerJointShaftHolePoint2 = Transform(new Vector3(142.11563f, -995.9318f, 70.71676f), lowerHingeOffset,
            rz, mirror, mirrorAxis);
        // Lower bore direction, from HolePoint2 to HolePoint1, stored unnormalised; the upper
        // shaft's direction is instead recomputed from posed points in RefreshPose.
        actuator.LowerJointShaftHoleAxis = actuator.LowerJointShaftHolePoint1 - actuator.LowerJointShaftHolePoint2;

        // Each part builder returns a self-contained model, and none uses another's result. Each
        // result is stored so RefreshPose can give it a transform.
        actuator.LowerJointShaft = InitLowerJointShaft(materialDic, lowerHingeOffset, rz, mirror, mirrorAxis);
        actuator.ActuatorBase = InitActuatorBase(materialDic, lowerHingeOffset, rz, mirror, mirrorAxis);
        actuator.Motor = InitMotor(materialDic, lowerHingeOffset, rz, mirror, mirrorAxis);
        actuator.ActuatorShell = InitActuatorShell(materialDic, lowerHingeOffset, rz, mirror, mirrorAxis);
        actuator.UpperFork = InitUpperFork(materialDic, upperHingeOffset, rz, mirror, mirrorAxis);
        actuator.UpperJointShaft = InitUpperJointShaft(materialDic, upperHingeOffset, rz, mirror, mirrorAxis);
        actuator.UpperJointBase = InitUpperJointBase(materialDic, upperHingeOffset, rz, mirror, mirrorAxis);
        actuator.LowerJointBase = InitLowerJointBase(materialDic, lowerHingeOffset, rz, mirror, mirrorAxis);
        actuator.IndexText = InitIndexText(index, actuator.LowerHinge);

        // The eight meshes go into _ra, while the number label, being a Visual3D, goes to
        // _mainModelVisual3D.
        foreach (var model3d in actuator.Models())
        {
            _ra.Children.Add(model3d);
        }

        _mainModelVisual3D.Children.Add(actuator.IndexText);

        return actuator;
    }

    private static BillboardTextVisual3D InitIndexText(int index, Vector3 lowerHinge)
    {
        // Maps internal indices to the printed numbers: 0→4, 1→5, 2→6, 3→3, 4→2, 5→1. Any other
        // index throws ArgumentOutOfRangeException, so only 0–5 are valid.
        var displayNumber = index switch
        {
            0 => 4,
            1 => 5,
            2 => 6,
            3 => 3,
            4 => 2,
            5 => 1,
            _ => throw new ArgumentOutOfRangeException(nameof(index), index, null)
        };
        // MovePoint receives the lower hinge as both the point and the direction, so the label is
        // pushed 400 along the line from the origin through the hinge.
        var indexText = ThreeDMath.MovePoint(lowerHinge, lowerHinge, 400, 1E-06f);
        var indexTextVisual = new BillboardTextVisual3D()
        {
            Text = displayNumber.ToString(),
            Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250)),
            FontSize = 36,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            Position = new Point3D(indexText.X, indexText.Y, indexText.Z)
        };
        return indexTextVisual;
    }

    /// <summary>
    /// Builds the fixed lower bracket under the lower hinge, all passed through Transform with the
    /// lower offset. It has a 164 × 120 plate (x 43–207, y −1190.7 to −1070.7) at template z 35,
    /// three cylindrical bosses on the shaft line at x 125, z 82, and an extruded six-point cheek
    /// profile.
    /// </summary>
    private static Model3DGroup InitLowerJointBase(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        // Plate outline. Its extrusion distance below changes sign for mirrored actuators, the
        // rule every extruded actuator part follows except the fork's second cheek.
        Vector3[] points =
        [
            Transform(new Vector3(207, -1190.7f, 35), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(43, -1190.7f, 35), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(43, -1070.7f, 35), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(207, -1070.7f, 35), lowerHingeOffset, rz, mirror, mirrorAxis),
        ];
        var zOffset = mirror ? -20 : 20;
        var model1 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset), materialDic["LowerHingeBase"])
            { BackMaterial = materialDic["LowerHingeBase"] };
        modelGroup.Children.Add(model1);

        // Bosses: a size-52 ring 3 long at each end of the bracket (y −1193.7 to −1190.7 and
        // −1070.7 to −1067.7), and a size-41 stub 20 long beyond the first ring.
        var start1 = Transform(new Vector3(125, -1193.7f, 82), lowerHingeOffset, rz, mirror, mirrorAxis);
        var end1 = Transform(new Vector3(125, -1190.7f, 82), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start1.X, start1.Y, start1.Z), new Point3D(end1.X, end1.Y, end1.Z), 52, 32,
            true, true);

        var start2 = Transform(new Vector3(125, -1213.7f, 82), lowerHingeOffset, rz, mirror, mirrorAxis);
        var end2 = Transform(new Vector3(125, -1193.7f, 82), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start2.X, start2.Y, start2.Z), new Point3D(end2.X, end2.Y, end2.Z), 41, 32,
            true, true);
        var start3 = Transform(new Vector3(125, -1067.7f, 82), lowerHingeOffset, rz, mirror, mirrorAxis);
        var end3 = Transform(new Vector3(125, -1070.7f, 82), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start3.X, start3.Y, start3.Z), new Point3D(end3.X, end3.Y, end3.Z), 52, 32,
            true, true);

        var model2 = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["LowerHingeBase"])
            { BackMaterial = materialDic["LowerHingeBase"] };
        modelGroup.Children.Add(model2);

        Vector3[] points3 =
        [
            Transform(new Vector3(70, -1190.7f, 35), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(70, -1190.7f, 98), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(100, -1190.7f, 134), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(150, -1190.7f, 134), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(180, -1190.7f, 98), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(180, -1190.7f, 35), lowerHingeOffset, rz, mirror, mirrorAxis),
        ];
        // The cheek profile, 110 wide (x 70–180) and 99 tall (z 35–134) in the plane y = −1190.7,
        // is extruded 120.2, close to the plate's 120 length in Y.
        var zOffset3 = mirror ? -120.2 : 120.2;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points3.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset3),
            materialDic["LowerHingeBase"])
            { BackMaterial = materialDic["LowerHingeBase"] };
        modelGroup.Children.Add(model3);

        return modelGroup;
    }

    /// <summary>
    /// Table-side bracket at the upper hinge, built like the lower one from a plate, a cheek and
    /// three bosses, all with the upper offset. In RefreshPose it takes the table's transform
    /// alone, so it moves rigidly with the table.
    /// </summary>
    private static Model3DGroup InitUpperJointBase(Dictionary<string, Material> materialDic, Vector2 upperHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        // Same 164 × 120 footprint as the lower plate, turned 60° in the XY plane. The first edge
        // runs (82, 142.03), length 164, and the next runs (103.92, −60), length 120. The plate
        // lies at template z −47.5.
        Vector3[] points =
        [
            Transform(new Vector3(373.02222f, -454.38718f, -47.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(455.02173f, -312.35892f, -47.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(558.9443f, -372.35913f, -47.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(476.9446f, -514.38727f, -47.5f), upperHingeOffset, rz, mirror, mirrorAxis),
        ];
        var zOffset = mirror ? -20 : 20;
        var model1 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset), materialDic["UpperHingeBase"])
            { BackMaterial = materialDic["UpperHingeBase"] };
        modelGroup.Children.Add(model1);

        // Cheek profile hanging below the plate. From first to last point it spans (−55, −95.26),
        // 110 long, and it runs from z −67.5 to −166.5, 99 deep, the same size as the lower
        // cheek's profile.
        Vector3[] points2 =
        [
            Transform(new Vector3(545.445f, -395.742f, -67.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(545.445f, -395.742f, -130.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(530.445f, -421.722f, -166.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(505.445f, -465.024f, -166.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(490.445f, -491.004f, -130.5f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(490.445f, -491.004f, -67.5f), upperHingeOffset, rz, mirror, mirrorAxis),
        ];
        var zOffset2 = mirror ? -120.2 : 120.2;
        var model2 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points2.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(), zOffset2),
            materialDic["UpperHingeBase"])
            { BackMaterial = materialDic["UpperHingeBase"] };
        modelGroup.Children.Add(model2);

        // Bosses on the upper shaft line at z ≈ −114.5: a size-51.5 ring 3 long, a size-52 ring 3
        // long, and a size-52 stub 18.5 long.
        var start = Transform(new Vector3(517.9446f, -443.373f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
        var end = Transform(new Vector3(520.54285f, -444.87296f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            51.5, 32, true, true);
        start = Transform(new Vector3(414.02145f, -383.37317f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(411.4233f, -381.87308f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            52, 32, true, true);
        start = Transform(new Vector3(411.4234f, -381.8732f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(395.40216f, -372.62292f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            52, 32, true, true);
        var mesh = meshBuilder.ToMesh(true);
        var model3 = new GeometryModel3D(mesh, materialDic["UpperHingeBase"])
            { BackMaterial = materialDic["UpperHingeBase"] };
        modelGroup.Children.Add(model3);

        return modelGroup;
    }

    /// <summary>
    /// Upper shaft: a stepped cylinder from template (398.65, −374.50) to (529.75, −450.19) at z
    /// −114.5. These are the same two points InitActuator stores as the axis ends, so RefreshPose's
    /// axis matches this mesh. Its segments are 34, 102.5 and about 14.9 long, with sizes 19.5,
    /// 22.5 and 33.5.
    /// </summary>
    private static Model3DGroup InitUpperJointShaft(Dictionary<string, Material> materialDic,
        Vector2 upperHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        var start = Transform(new Vector3(398.64966f, -374.49817f, -114.50013f), upperHingeOffset, rz, mirror,
            mirrorAxis);
        var end = Transform(new Vector3(428.09454f, -391.49796f, -114.50013f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z), 19.5, 32,
            true, true);
        start = Transform(new Vector3(428.09454f, -391.49796f, -114.50013f), upperHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(516.86194f, -442.7483f, -114.50013f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z), 22.5, 32,
            true, true);
        start = Transform(new Vector3(516.86194f, -442.7483f, -114.50013f), upperHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(529.7469f, -450.18723f, -114.50013f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z), 33.5, 32,
            true, true);
        var mesh = meshBuilder.ToMesh(true);
        // Ten-point outline joined to the shaft's thick end, extruded 41, or −41 when mirrored.
        // The shaft mesh and this outline become two models in one group.
        Vector3[] points3 =
        [
            Transform(new Vector3(531.323f, -447.456f, -81.149f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(619.331f, -498.267f, -81.149f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(622.771f, -505.759f, -86.239f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(623.696f, -512.745f, -92.204f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(622.254f, -519.045f, -98.797f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(618.553f, -524.179f, -105.518f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(612.876f, -527.758f, -111.857f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(605.652f, -529.511f, -117.332f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(601.217f, -529.642f, -119.821f), upperHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(513.209f, -478.83f, -119.821f), upperHingeOffset, rz, mirror, mirrorAxis),
        ];
        var zOffset3 = mirror ? -41 : 41;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points3.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset3), materialDic["UpperHingeShaft"]) { BackMaterial = materialDic["UpperHingeShaft"] };
        modelGroup.Children.Add(model3);

        var model4 = new GeometryModel3D(mesh, materialDic["UpperHingeShaft"])
            { BackMaterial = materialDic["UpperHingeShaft"] };
        modelGroup.Children.Add(model4);
        return modelGroup;
    }

    /// <summary>
    /// Lower shaft along x 125, z 82, from y −1208.43 to −1041.09, the two LowerJointShaftAxisPoint
    /// template points. Its segments are 34, 102.5 and 30.84 long, with sizes 20, 22.5 and 33.5,
    /// plus a ten-point outline extruded ±41. RefreshPose rotates the whole group about the lower
    /// hinge.
    /// </summary>
    private static Model3DGroup InitLowerJointShaft(Dictionary<string, Material> materialDic,
        Vector2 lowerHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        var start = Transform(new Vector3(125.000084f, -1208.43f, 81.99999f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var end = Transform(new Vector3(124.99981f, -1174.43f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            20, 32, true, true);
        start = Transform(new Vector3(124.99981f, -1174.43f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(125.000145f, -1071.93f, 81.99987f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            22.5, 32, true, true);
        start = Transform(new Vector3(125.000145f, -1071.93f, 81.99987f), lowerHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(124.99981f, -1041.09f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            33.5, 32, true, true);
        var mesh = meshBuilder.ToMesh(true);
        // Like the upper arm, this outline starts at the shaft's thick end, y −1041.09.
        Vector3[] points3 =
        [
            Transform(new Vector3(156.698f, -1041.09f, 92.8378f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(156.698f, -975.431f, 92.8378f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(152.859f, -968.706f, 87.0142f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(148.361f, -964.412f, 80.1911f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(143.389f, -962.511f, 72.6484f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(138.32f, -963.149f, 64.959f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(133.539f, -966.276f, 57.7069f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(129.409f, -971.655f, 51.4429f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(127.533f, -975.431f, 48.5959f), lowerHingeOffset, rz, mirror, mirrorAxis),
            Transform(new Vector3(127.533f, -1060.38f, 48.5959f), lowerHingeOffset, rz, mirror, mirrorAxis),
        ];
        var zOffset3 = mirror ? -41 : 41;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points3.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset3), materialDic["LowerHingeShaft"]) { BackMaterial = materialDic["LowerHingeShaft"] };
        modelGroup.Children.Add(model3);

        var model4 = new GeometryModel3D(mesh, materialDic["LowerHingeShaft"])
            { BackMaterial = materialDic["LowerHingeShaft"] };
        modelGroup.Children.Add(model4);

        return modelGroup;
    }

    /// <summary>
    /// Builds the actuator housing from explicit quads and extruded plates. The first six quads
    /// close an eight-corner box, the next five cover a second set of eight corners, p1–p8 then
    /// give five more, and two fifteen-point side plates are extruded 20. RefreshPose gives this
    /// group the same pivot about the lower hinge as the motor and shell.
    /// </summary>
    private static Model3DGroup InitActuatorBase(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();
        GeometryModel3D model;
        // Shared corners are transformed again for each face rather than reused. Equal inputs give
        // equal outputs, so neighbouring faces still meet exactly.
        var p1 = Transform(new Vector3(316.60745f, -1173.3319f, 209.13338f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var p2 = Transform(new Vector3(166.32835f, -1173.33f, 308.20807f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var p3 = Transform(new Vector3(77.35109f, -897.16846f, 173.23991f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var p4 = Transform(new Vector3(227.63345f, -897.1686f, 74.16753f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(359.83536f, -1127.36f, 274.70404f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(209.55269f, -1127.3596f, 373.77692f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(120.575714f, -851.19727f, 238.80699f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(270.8574f, -851.19714f, 139.73495f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(359.83536f, -1127.36f, 274.70404f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(209.55269f, -1127.3596f, 373.77692f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(166.32835f, -1173.33f, 308.20807f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(316.60745f, -1173.3319f, 209.13338f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(166.32835f, -1173.33f, 308.20807f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(77.35109f, -897.16846f, 173.23991f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(120.575714f, -851.19727f, 238.80699f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(209.55269f, -1127.3596f, 373.77692f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(77.35109f, -897.16846f, 173.23991f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(227.63345f, -897.1686f, 74.16753f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(270.8574f, -851.19714f, 139.73495f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(120.575714f, -851.19727f, 238.80699f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(316.60745f, -1173.3319f, 209.13338f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(227.63345f, -897.1686f, 74.16753f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(270.8574f, -851.19714f, 139.73495f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(359.83536f, -1127.36f, 274.70404f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));


        p1 = Transform(new Vector3(262.0265f, -835.305f, 189.92929f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(292.61282f, -930.236f, 236.3252f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(200.77344f, -930.236f, 296.86862f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(170.1875f, -835.305f, 250.47333f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(243.02649f, -855.512f, 161.10829f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(273.6126f, -950.4433f, 207.50386f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(292.61282f, -930.236f, 236.3252f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(262.0265f, -835.305f, 189.92929f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(273.6126f, -950.4433f, 207.50386f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(181.77338f, -950.44257f, 268.0475f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(200.77344f, -930.236f, 296.86862f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(292.61282f, -930.236f, 236.3252f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(181.77338f, -950.44257f, 268.0475f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(151.1875f, -855.512f, 221.65231f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(170.1875f, -835.305f, 250.47333f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(200.77344f, -930.236f, 296.86862f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        p1 = Transform(new Vector3(243.02649f, -855.512f, 161.10829f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(151.1875f, -855.512f, 221.65231f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(170.1875f, -835.305f, 250.47333f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(262.0265f, -835.305f, 189.92929f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));

        // p5–p8 form one face, and each of the four quads after it joins an edge of p1–p4 to the
        // matching edge of p5–p8.
        p1 = Transform(new Vector3(123.241165f, -1000.7295f, 215.59653f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p2 = Transform(new Vector3(248.47539f, -1000.73f, 133.03607f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p3 = Transform(new Vector3(215.10925f, -897.1691f, 82.422745f), lowerHingeOffset, rz, mirror, mirrorAxis);
        p4 = Transform(new Vector3(89.87422f, -897.16895f, 164.98221f), lowerHingeOffset, rz, mirror, mirrorAxis);
        var p5 = Transform(new Vector3(113.74089f, -1010.83f, 201.18576f), lowerHingeOffset, rz, mirror, mirrorAxis);
        var p6 = Transform(new Vector3(238.97496f, -1010.83044f, 118.62439f), lowerHingeOffset, rz, mirror, mirrorAxis);
        var p7 = Transform(new Vector3(205.60925f, -907.272f, 68.01223f), lowerHingeOffset, rz, mirror, mirrorAxis);
        var p8 = Transform(new Vector3(80.37394f, -907.272f, 150.57199f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p5.X, p5.Y, p5.Z), new Point3D(p6.X, p6.Y, p6.Z),
            new Point3D(p7.X, p7.Y, p7.Z), new Point3D(p8.X, p8.Y, p8.Z));
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p6.X, p6.Y, p6.Z), new Point3D(p5.X, p5.Y, p5.Z));
        meshBuilder.AddQuad(new Point3D(p2.X, p2.Y, p2.Z), new Point3D(p3.X, p3.Y, p3.Z),
            new Point3D(p7.X, p7.Y, p7.Z), new Point3D(p6.X, p6.Y, p6.Z));
        meshBuilder.AddQuad(new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z),
            new Point3D(p8.X, p8.Y, p8.Z), new Point3D(p7.X, p7.Y, p7.Z));
        meshBuilder.AddQuad(new Point3D(p4.X, p4.Y, p4.Z), new Point3D(p1.X, p1.Y, p1.Z),
            new Point3D(p5.X, p5.Y, p5.Z), new Point3D(p8.X, p8.Y, p8.Z));

        // Side plate outline of fifteen points whose closely spaced middle run traces a rounded
        // end. It is extruded 20, or −20 when mirrored, and the second plate below follows the
        // same rule.
        Point3D[] points =
        [
            .. new Vector3[]
            {
                Transform(new Vector3(126.784f, -993.3f, 169.19f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(95.9089f, -1026.14f, 122.356f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(91.2744f, -1029.68f, 115.326f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(86.2926f, -1030.93f, 107.769f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(81.3028f, -1029.79f, 100.2f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(76.6453f, -1026.35f, 93.1347f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(72.6373f, -1020.83f, 87.055f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(69.552f, -1013.61f, 82.375f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(67.5998f, -1005.19f, 79.4135f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(66.9135f, -996.141f, 78.3725f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(67.54f, -987.076f, 79.3228f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(69.4366f, -978.613f, 82.1998f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(72.474f, -971.331f, 86.8073f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(76.4452f, -965.726f, 92.8313f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(107.32f, -932.889f, 139.666f), lowerHingeOffset, rz, mirror, mirrorAxis),
            }.Select(v => new Point3D(v.X, v.Y, v.Z))
        ];
        var offset = mirror ? -20 : 20;
        var model2 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points, offset),
            materialDic["ActuatorBase"]) { BackMaterial = materialDic["ActuatorBase"] };
        modelGroup.Children.Add(model2);

        Point3D[] points2 =
        [
            .. new Vector3[]
            {
                Transform(new Vector3(184.966f, -932.889f, 88.4787f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(154.091f, -965.726f, 41.6442f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(150.12f, -971.331f, 35.6202f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(147.082f, -978.613f, 31.0127f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(145.186f, -987.076f, 28.1358f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(144.559f, -996.141f, 27.1854f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(145.246f, -1005.19f, 28.2265f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(147.198f, -1013.61f, 31.1879f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(150.283f, -1020.83f, 35.868f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(154.291f, -1026.35f, 41.9477f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(158.949f, -1029.79f, 49.0127f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(163.938f, -1030.93f, 56.5817f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(168.92f, -1029.68f, 64.1387f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(173.555f, -1026.14f, 71.1687f), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(204.43f, -993.3f, 118.003f), lowerHingeOffset, rz, mirror, mirrorAxis),
            }.Select(v => new Point3D(v.X, v.Y, v.Z))
        ];
        var offset2 = mirror ? -20 : 20;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points2, offset2),
            materialDic["ActuatorBase"]) { BackMaterial = materialDic["ActuatorBase"] };
        modelGroup.Children.Add(model3);

        model = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["ActuatorBase"])
            { BackMaterial = materialDic["ActuatorBase"] };
        modelGroup.Children.Add(model);
        return modelGroup;
    }

    /// <summary>
    /// Motor, one 32-sided cylinder of size 83. In template coordinates its axis runs (122.645,
    /// 130.424, 186.038), about 258.2 long.
    /// </summary>
    private static GeometryModel3D InitMotor(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var meshBuilder = new MeshBuilder();

        var start = Transform(new Vector3(254.2568f, -1039.2101f, 278.07236f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var end = Transform(new Vector3(376.902f, -908.7859f, 464.1105f), lowerHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(end.X, end.Y, end.Z),
            83, 32, true, true);

        return new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["Motor"])
            { BackMaterial = materialDic["Motor"] };
    }

    /// <summary>
    /// Builds the blue shell and its end caps, taking the shell's length from
    /// StructureData.ActuatorShortest. The template shell axis runs from start to end and is about
    /// 611.0 long. PointAlongLine places endNew on that line with distance ActuatorShortest − 370;
    /// if that distance is measured from start, an ActuatorShortest near 981 keeps the template
    /// length. The caps are then slid along the axis by the signed gap dis.
    /// </summary>
    private Model3DGroup InitActuatorShell(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        var start = Transform(new Vector3(231.40028f, -882.77045f, 243.3988f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var end = Transform(new Vector3(521.62555f, -574.1034f, 683.6431f), lowerHingeOffset, rz, mirror,
            mirrorAxis);
        var endNew = ThreeDMath.PointAlongLine(start, end, StructureData.ActuatorShortest - 370, 1E-06f);
        var dis = Vector3.Distance(end, endNew);
        // dis is signed. The template axis rises in Z from start to end, so an endNew below end
        // means the shell came out shorter than the template, and dis is negative.
        dis = end.Z > endNew.Z ? -dis : dis;
        var rodDir = endNew - start;
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(endNew.X, endNew.Y, endNew.Z),
            53, 32, true, true);
        var model1 = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["ActuatorShell"])
            { BackMaterial = materialDic["ActuatorShell"] };
        modelGroup.Children.Add(model1);

        var meshBuilder2 = new MeshBuilder();
        start = Transform(new Vector3(521.62555f, -574.1034f, 683.6431f), lowerHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(540.6255f, -553.8956f, 712.4647f), lowerHingeOffset, rz, mirror, mirrorAxis);
        // The two caps, sizes 53 and then 35, are template segments at the shell's end. Each
        // endpoint is moved by dis along rodDir, so the caps follow the shell's new end.
        var startNew1 = ThreeDMath.MovePoint(start, rodDir, dis, 1E-06f);
        var endNew1 = ThreeDMath.MovePoint(end, rodDir, dis, 1E-06f);
        meshBuilder2.AddCylinder(new Point3D(startNew1.X, startNew1.Y, startNew1.Z),
            new Point3D(endNew1.X, endNew1.Y, endNew1.Z), 53, 32, true, true);
        start = Transform(new Vector3(540.6255f, -553.8956f, 712.4647f), lowerHingeOffset, rz, mirror, mirrorAxis);
        end = Transform(new Vector3(552.50037f, -541.26605f, 730.47754f), lowerHingeOffset, rz, mirror, mirrorAxis);
        var startNew2 = ThreeDMath.MovePoint(start, rodDir, dis, 1E-06f);
        var endNew2 = ThreeDMath.MovePoint(end, rodDir, dis, 1E-06f);
        meshBuilder2.AddCylinder(new Point3D(startNew2.X, startNew2.Y, startNew2.Z),
            new Point3D(endNew2.X, endNew2.Y, endNew2.Z), 35, 32, true, true);
        // The caps use the ActuatorBase grey rather than the shell's blue.
        var model2 = new GeometryModel3D(meshBuilder2.ToMesh(true), materialDic["ActuatorBase"])
            { BackMaterial = materialDic["ActuatorBase"] };
        modelGroup.Children.Add(model2);

        return modelGroup;
    }

    /// <summary>
    /// Builds the table-side fork: a body from twelve points, two fifteen-point cheeks, and the
    /// pushrod. RefreshPose moves this group with the table and then swings it about the upper
    /// hinge.
    /// </summary>
    private Model3DGroup InitUpperFork(Dictionary<string, Material> materialDic, Vector2 upperHingeOffset,
        float rz, bool mirror, Vector2 mirrorAxis)
    {
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();
        GeometryModel3D model;

        // p1–p4 form one face, four side quads join it to p5–p8, and p9–p12 add two faces off the
        // p5–p6 and p7–p8 edges.
        var p1 = Transform(new Vector3(599.326f, -532.45f, -209.725f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p2 = Transform(new Vector3(571.229f, -581.115f, -157.082f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p3 = Transform(new Vector3(515.175f, -539.979f, -148.971f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p4 = Transform(new Vector3(543.272f, -491.314f, -201.614f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p5 = Transform(new Vector3(606.045f, -523.353f, -209.43f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p6 = Transform(new Vector3(572.11f, -582.13f, -145.848f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p7 = Transform(new Vector3(516.056f, -540.994f, -137.738f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p8 = Transform(new Vector3(549.991f, -482.216f, -201.319f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p9 = Transform(new Vector3(591.188f, -508.293f, -172.722f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p10 = Transform(new Vector3(572.578f, -540.526f, -137.855f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p11 = Transform(new Vector3(556.563f, -528.773f, -135.537f), upperHingeOffset, rz, mirror, mirrorAxis);
        var p12 = Transform(new Vector3(575.173f, -496.54f, -170.404f), upperHingeOffset, rz, mirror, mirrorAxis);
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z));
        meshBuilder.AddQuad(new Point3D(p1.X, p1.Y, p1.Z), new Point3D(p2.X, p2.Y, p2.Z),
            new Point3D(p6.X, p6.Y, p6.Z), new Point3D(p5.X, p5.Y, p5.Z));
        meshBuilder.AddQuad(new Point3D(p2.X, p2.Y, p2.Z), new Point3D(p3.X, p3.Y, p3.Z),
            new Point3D(p7.X, p7.Y, p7.Z), new Point3D(p6.X, p6.Y, p6.Z));
        meshBuilder.AddQuad(new Point3D(p3.X, p3.Y, p3.Z), new Point3D(p4.X, p4.Y, p4.Z),
            new Point3D(p8.X, p8.Y, p8.Z), new Point3D(p7.X, p7.Y, p7.Z));
        meshBuilder.AddQuad(new Point3D(p4.X, p4.Y, p4.Z), new Point3D(p1.X, p1.Y, p1.Z),
            new Point3D(p5.X, p5.Y, p5.Z), new Point3D(p8.X, p8.Y, p8.Z));
        meshBuilder.AddQuad(new Point3D(p5.X, p5.Y, p5.Z), new Point3D(p6.X, p6.Y, p6.Z),
            new Point3D(p10.X, p10.Y, p10.Z), new Point3D(p9.X, p9.Y, p9.Z));
        meshBuilder.AddQuad(new Point3D(p7.X, p7.Y, p7.Z), new Point3D(p8.X, p8.Y, p8.Z),
            new Point3D(p12.X, p12.Y, p12.Z), new Point3D(p11.X, p11.Y, p11.Z));

        // The first cheek outline starts at p5 and ends at p8, corners of the body it hangs from;
        // its closely spaced middle points trace a rounded tip.
        Point3D[] points =
        [
            .. new Vector3[]
            {
                Transform(new Vector3(606.045f, -523.353f, -209.43f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(644.995f, -481.928f, -150.347f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(648.343f, -476.65f, -143.681f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(649.553f, -470.331f, -137.194f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(648.542f, -463.401f, -131.327f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(645.379f, -456.331f, -126.479f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(640.281f, -449.604f, -122.981f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(633.593f, -443.678f, -121.073f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(625.773f, -438.957f, -120.882f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(617.352f, -435.763f, -122.423f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(608.906f, -434.313f, -125.591f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(601.009f, -434.706f, -130.17f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(594.199f, -436.916f, -135.847f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(588.941f, -440.791f, -142.236f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(549.991f, -482.216f, -201.319f), upperHingeOffset, rz, mirror, mirrorAxis),
            }.Select(v => new Point3D(v.X, v.Y, v.Z))
        ];
        var offset = mirror ? -20 : 20;
        var model2 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points, offset),
            materialDic["UpperHingeFork"]) { BackMaterial = materialDic["UpperHingeFork"] };
        modelGroup.Children.Add(model2);
        // The second cheek runs from p6 to p7, the body's other two corners.
        Point3D[] points2 =
        [
            .. new Vector3[]
            {
                Transform(new Vector3(572.11f, -582.13f, -145.848f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(611.06f, -540.705f, -86.765f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(614.408f, -535.428f, -80.1f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(615.617f, -529.109f, -73.612f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(614.607f, -522.178f, -67.745f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(611.444f, -515.108f, -62.897f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(606.345f, -508.381f, -59.4f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(599.658f, -502.455f, -57.491f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(591.838f, -497.734f, -57.301f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(583.417f, -494.54f, -58.842f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(574.971f, -493.09f, -62.01f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(567.074f, -493.483f, -66.588f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(560.264f, -495.693f, -72.265f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(555.006f, -499.569f, -78.654f), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(516.056f, -540.994f, -137.738f), upperHingeOffset, rz, mirror, mirrorAxis),
            }.Select(v => new Point3D(v.X, v.Y, v.Z))
        ];
        // This cheek uses the opposite sign from the first cheek, and mirroring flips both.
        var offset2 = mirror ? 20 : -20;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points2, offset2),
            materialDic["UpperHingeFork"]) { BackMaterial = materialDic["UpperHingeFork"] };
        modelGroup.Children.Add(model3);

        model = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["UpperHingeFork"])
            { BackMaterial = materialDic["UpperHingeFork"] };
        modelGroup.Children.Add(model);

        // A fresh builder keeps the pushrod in its own model with the Pushrod material.
        meshBuilder = new MeshBuilder();
        var start = Transform(new Vector3(557.352f, -536.106f, -179.193f), upperHingeOffset, rz, mirror,
            mirrorAxis);
        var end = Transform(new Vector3(293.62524f, -816.591f, -579.2427f), upperHingeOffset, rz, mirror,
            mirrorAxis);
        // The pushrod starts at (557.352, −536.106, −179.193) and heads toward the
        // PistonRodBottomCenter template point, about 555.2 away. PointAlongLine puts its end at
        // ActuatorShortest − 120 along that line, and the cylinder has size 24.5.
        var endNew = ThreeDMath.PointAlongLine(start, end, StructureData.ActuatorShortest - 120, 1E-06f);
        meshBuilder.AddCylinder(new Point3D(start.X, start.Y, start.Z), new Point3D(endNew.X, endNew.Y, endNew.Z),
            24.5, 32, true, true);
        model = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["Pushrod"])
            { BackMaterial = materialDic["Pushrod"] };
        modelGroup.Children.Add(model);

        return modelGroup;
    }

    /// <summary>
    /// Places a template point in the view. The XY offset is added first with Z untouched, so it is
    /// expressed in the template frame and turns or mirrors with the part. The point is then
    /// rotated about the origin with rz as the Z angle, mirrored about mirrorAxis when the flag is
    /// set, and finally passed through RotateZ90, which every point receives. For example, index 2
    /// with a zero offset turns a point 2π/3 about Z before the final RotateZ90.
    /// </summary>
    private static Vector3 Transform(Vector3 point, Vector2 offset, float rz, bool mirror, Vector2 mirrorAxis)
    {
        point += new Vector3(offset.X, offset.Y, 0);
        point = ThreeDMath.RotatePoint(point, Vector3.Zero, new Vector3(0, 0, rz));
        if (mirror)
        {
            point = ThreeDMath.MirrorPointAboutAxisXY(point, mirrorAxis, 1E-06f);
        }

        point = ThreeDMath.RotateZ90(point);
        return point;
    }

    /// <summary>
    /// Builds the top table in table-local coordinates as extruded beams and plates, and
    /// RefreshPose gives the whole group the pose transform. Its size follows the upper hinges of
    /// actuators 0–2.
    /// </summary>
    private void InitTopTable(Dictionary<string, Material> materialDic)
    {
        // Each offset undoes the final RotateZ90 on a stored upper hinge with RotateZN90 and
        // subtracts a fixed reference position for that actuator, close to the template hinge for
        // actuator 0. The beams use offset.Y at the −Y end, offset2.X for the width, and offset3.Y
        // at the +Y end.
        var upperHingeOffset = ThreeDMath.RotateZN90(_actuators[0].UpperHinge) -
                               new Vector3(599.99994f, -490.7479f, -114.50013f);
        var upperHingeOffset2 = ThreeDMath.RotateZN90(_actuators[1].UpperHinge) -
                                new Vector3(724.9932f, -274.25967f, -114.50013f);
        var upperHingeOffset3 = ThreeDMath.RotateZN90(_actuators[2].UpperHinge) -
                                new Vector3(125.00012f, 764.98914f, -114.50013f);
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        meshBuilder.AddBox(new Point3D(0, -770f + upperHingeOffset.Y, 0), 1619.8 + upperHingeOffset2.X * 2,
            70,
            90);
        // Crossbeam half-width is 809.9 + offset2.X. For example, offset2.X = 10 gives x from
        // −819.9 to 819.9, a beam 1639.8 long, and every crossbeam row uses the same width.
        var px1 = -809.9f - upperHingeOffset2.X;
        var py1 = -810f + upperHingeOffset.Y;
        var px2 = -px1;
        var py2 = -730f + upperHingeOffset.Y;

        // Outline at z −40, passed through RotateZ90 like the actuator points, so the table and
        // the actuators share one frame.
        Vector3[] points =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -40)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -40)),
        ];
        // All six crossbeam rows use this −80 extrusion from a z −40 outline and are 80 wide in Y;
        // with a zero offset, the first row runs from −810 to −730.
        var zOffset = -80;
        var model1 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model1);

        meshBuilder.AddBox(new Point3D(0, -495f + upperHingeOffset.Y, 0), 1619.8 + upperHingeOffset2.X * 2,
            70,
            90);
        px1 = -809.9f - upperHingeOffset2.X;
        py1 = -535f + upperHingeOffset.Y;
        px2 = -px1;
        py2 = -455f + upperHingeOffset.Y;
        Vector3[] points2 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -40)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -40)),
        ];
        var zOffset2 = -80;
        var model2 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points2.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset2),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model2);

        // The rows at −770 and −495 follow offset.Y, this one at −117 follows offset2.Y, and the
        // rows at 175, 560 and 770 follow offset3.Y.
        meshBuilder.AddBox(new Point3D(0, -117f + upperHingeOffset2.Y, 0), 1619.8 + upperHingeOffset2.X * 2,
            70,
            90);
        px1 = -809.9f - upperHingeOffset2.X;
        py1 = -157f + upperHingeOffset2.Y;
        px2 = -px1;
        py2 = -77f + upperHingeOffset2.Y;
        Vector3[] points3 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -40)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -40)),
        ];
        var zOffset3 = -80;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points3.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset3),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model3);

        meshBuilder.AddBox(new Point3D(0, 175 + upperHingeOffset3.Y, 0), 1619.8 + upperHingeOffset2.X * 2, 70,
            90);
        px1 = -809.9f - upperHingeOffset2.X;
        py1 = 135f + upperHingeOffset3.Y;
        px2 = -px1;
        py2 = 215f + upperHingeOffset3.Y;
        Vector3[] points4 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -40)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -40)),
        ];
        var zOffset4 = -80;
        var model4 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points4.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset4),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model4);

        meshBuilder.AddBox(new Point3D(0, 560f + upperHingeOffset3.Y, 0), 1619.8 + upperHingeOffset2.X * 2,
            70,
            90);
        px1 = -809.9f - upperHingeOffset2.X;
        py1 = 520f + upperHingeOffset3.Y;
        px2 = -px1;
        py2 = 600f + upperHingeOffset3.Y;
        Vector3[] points5 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -40)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -40)),
        ];
        var zOffset5 = -80;
        var model5 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points5.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset5),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model5);

        meshBuilder.AddBox(new Point3D(0, 770f + upperHingeOffset3.Y, 0), 1619.8 + upperHingeOffset2.X * 2, 70,
            90);
        px1 = -809.9f - upperHingeOffset2.X;
        py1 = 730f + upperHingeOffset3.Y;
        px2 = -px1;
        py2 = 810f + upperHingeOffset3.Y;
        Vector3[] points6 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -40)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -40)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -40)),
        ];
        var zOffset6 = -80;
        var model6 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points6.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset6),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model6);

        meshBuilder.AddBox(
            new Point3D(-770f - upperHingeOffset2.X, (upperHingeOffset.Y + upperHingeOffset3.Y) / 2, 0), 70,
            1619.8 - upperHingeOffset.Y + upperHingeOffset3.Y, 90);
        // Five lengthwise beams, each 80 wide, sit at x = −770 − offset2.X, −370 − offset.X, 0,
        // 370 + offset.X and 770 + offset2.X. Each spans y from offset.Y − 809.9 to offset3.Y +
        // 809.9, so with zero offsets they run from −809.9 to 809.9, 1619.8 long, matching the
        // crossbeams' zero-offset width.
        px1 = -770f - upperHingeOffset2.X - 40;
        px2 = -770f - upperHingeOffset2.X + 40;
        py1 = upperHingeOffset.Y - 809.9f;
        py2 = upperHingeOffset3.Y + 809.9f;
        Vector3[] points7 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -39.9f)),
        ];
        // The lengthwise beams start at z −39.9 with a −79.9 extrusion instead of −40 and −80, so
        // their outline plane sits 0.1 off the crossbeams'.
        var zOffset7 = -79.9000015258789;
        var model7 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points7.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset7),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model7);

        meshBuilder.AddBox(
            new Point3D(-370f - upperHingeOffset.X, (upperHingeOffset.Y + upperHingeOffset3.Y) / 2, 0), 70,
            1619.8 - upperHingeOffset.Y + upperHingeOffset3.Y, 90);
        px1 = -370f - upperHingeOffset.X - 40;
        px2 = -370f - upperHingeOffset.X + 40;
        py1 = upperHingeOffset.Y - 809.9f;
        py2 = upperHingeOffset3.Y + 809.9f;
        Vector3[] points8 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -39.9f)),
        ];
        var zOffset8 = -79.9000015258789;
        var model8 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points8.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset8),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model8);

        meshBuilder.AddBox(new Point3D(0, (upperHingeOffset.Y + upperHingeOffset3.Y) / 2, 0), 70,
            1619.8 - upperHingeOffset.Y + upperHingeOffset3.Y, 90);
        px1 = -40f;
        px2 = 40f;
        py1 = upperHingeOffset.Y - 809.9f;
        py2 = upperHingeOffset3.Y + 809.9f;
        Vector3[] points9 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -39.9f)),
        ];
        var zOffset9 = -79.9000015258789;
        var model9 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points9.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset9),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model9);

        meshBuilder.AddBox(
            new Point3D(370 + upperHingeOffset.X, (upperHingeOffset.Y + upperHingeOffset3.Y) / 2, 0), 70,
            1619.8 - upperHingeOffset.Y + upperHingeOffset3.Y, 90);
        px1 = 370f + upperHingeOffset.X - 40;
        px2 = 370f + upperHingeOffset.X + 40;
        py1 = upperHingeOffset.Y - 809.9f;
        py2 = upperHingeOffset3.Y + 809.9f;
        Vector3[] points10 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -39.9f)),
        ];
        var zOffset10 = -79.9000015258789;
        var model10 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points10.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset10),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model10);

        meshBuilder.AddBox(
            new Point3D(770 + upperHingeOffset2.X, (upperHingeOffset.Y + upperHingeOffset3.Y) / 2, 0), 70,
            1619.8 - upperHingeOffset.Y + upperHingeOffset3.Y, 90);
        px1 = 770 + upperHingeOffset2.X - 40;
        px2 = 770 + upperHingeOffset2.X + 40;
        py1 = upperHingeOffset.Y - 809.9f;
        py2 = upperHingeOffset3.Y + 809.9f;
        Vector3[] points11 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -39.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -39.9f)),
        ];
        var zOffset11 = -79.9000015258789;
        var model11 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points11.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset11),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model11);

        // Three plates at z −55, extruded 15 or −15. This one spans x ±(395 + offset3.X) near the
        // +Y end, from y 534.99 to 795 shifted by offset3.Y. The next two are left–right twins
        // between the −Y rows and the offset2 row.
        px1 = 395 + upperHingeOffset3.X;
        py1 = 534.99f + upperHingeOffset3.Y;
        px2 = -395 - upperHingeOffset3.X;
        py2 = 795 + upperHingeOffset3.Y;
        Vector3[] points12 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -55)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -55)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -55)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -55)),
        ];
        var zOffset12 = 15;
        var model12 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points12.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset12),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model12);

        px1 = 795 + upperHingeOffset2.X;
        py1 = -520 + upperHingeOffset.Y;
        px2 = 370 + upperHingeOffset.X;
        py2 = -92 + upperHingeOffset2.Y;
        Vector3[] points13 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -55)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -55)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -55)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -55)),
        ];
        var zOffset13 = 15;
        var model13 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points13.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset13),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model13);

        // The left twin lists its corners in reverse X order and uses −15 where its right twin
        // uses 15.
        px1 = -795 - upperHingeOffset2.X;
        py1 = -520 + upperHingeOffset.Y;
        px2 = -370 - upperHingeOffset.X;
        py2 = -92 + upperHingeOffset2.Y;
        Vector3[] points14 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -55)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -55)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -55)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -55)),
        ];
        var zOffset14 = -15;
        var model14 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points14.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset14),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model14);

        // Only the whole group is kept, so RefreshPose moves the table as one rigid body.
        _topTableModel = modelGroup;
        _ra.Children.Add(modelGroup);
    }

    /// <summary>
    /// Builds the fixed base frame from beams and plates sized by the lower hinges of actuators
    /// 0–2, just as InitTopTable uses the upper hinges. The group is added to _ra but not kept in a
    /// field, and RefreshPose never transforms it, so the base stays fixed in world space.
    /// </summary>
    private void InitBase(Dictionary<string, Material> materialDic)
    {
        // Offsets work as in InitTopTable but use the lower hinges: offset.Y moves the −Y rows,
        // offset2.X sets the width, and offset3.Y moves the +Y row.
        var lowerHingeOffset = ThreeDMath.RotateZN90(_actuators[0].LowerHinge) -
                               new Vector3(125.00037f, -995.92944f, 82.0005f);
        var lowerHingeOffset2 = ThreeDMath.RotateZN90(_actuators[1].LowerHinge) -
                                new Vector3(925.00037f, 389.71127f, 82.0005f);
        var lowerHingeOffset3 = ThreeDMath.RotateZN90(_actuators[2].LowerHinge) -
                                new Vector3(800.00006f, 606.2177f, 82.0005f);
        var modelGroup = new Model3DGroup();
        var meshBuilder = new MeshBuilder();

        meshBuilder.AddBox(new Point3D(0, -1180f + lowerHingeOffset.Y, -40), 2349.8 + lowerHingeOffset2.X * 2,
            80,
            79.8);
        // Full-width crossbeam rows have half-width 1174.9 + lowerHingeOffset2.X, so they are
        // 2349.8 long at zero offset. Each outline lies at z −80, is extruded 80, and is 80 wide
        // in Y around its row centre.
        var px1 = -1174.9f - lowerHingeOffset2.X;
        var py1 = -1180f + lowerHingeOffset.Y + 40;
        var px2 = -px1;
        var py2 = -1180f + lowerHingeOffset.Y - 40;
        Vector3[] points =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -80)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -80)),
        ];
        var zOffset = 80;
        var model1 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model1);

        meshBuilder.AddBox(new Point3D(0, -938.6 + lowerHingeOffset.Y, -40), 962.8 + lowerHingeOffset2.X * 2, 60,
            100);
        // The second row is a short bar, half-width 481.4 + offset2.X (962.8 long at zero offset),
        // centred at −938.6 + offset.Y.
        px1 = -481.4f - lowerHingeOffset2.X;
        py1 = -938.6f + lowerHingeOffset.Y + 40;
        px2 = -px1;
        py2 = -938.6f + lowerHingeOffset.Y - 40;
        Vector3[] points2 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -80)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -80)),
        ];
        var zOffset2 = 80;
        var model2 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points2.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset2),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model2);

        meshBuilder.AddBox(new Point3D(0, -737.5, -40), 2349.8 + lowerHingeOffset2.X * 2, 80,
            79.8);
        // This row at −737.5 and the next at −315 use no hinge offset in Y, so they stay put
        // whatever the structure data.
        px1 = -1174.9f - lowerHingeOffset2.X;
        py1 = -697.5f;
        px2 = -px1;
        py2 = -777.5f;
        Vector3[] points3 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -80)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -80)),
        ];
        var zOffset3 = 80;
        var model3 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points3.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset3),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model3);

        meshBuilder.AddBox(new Point3D(0, -315, -40), 2349.8 + lowerHingeOffset2.X * 2, 80,
            79.8);
        px1 = -1174.9f - lowerHingeOffset2.X;
        py1 = -275f;
        px2 = -px1;
        py2 = -355f;
        Vector3[] points4 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -80)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -80)),
        ];
        var zOffset4 = 80;
        var model4 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points4.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset4),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model4);

        // Centred at 365 + lowerHingeOffset2.Y; the last row follows lowerHingeOffset3.Y at 845.
        meshBuilder.AddBox(new Point3D(0, 365 + lowerHingeOffset2.Y, -40), 2349.8 + lowerHingeOffset2.X * 2, 80,
            80);
        px1 = -1174.9f - lowerHingeOffset2.X;
        py1 = 365 + lowerHingeOffset2.Y + 40;
        px2 = -px1;
        py2 = 365 + lowerHingeOffset2.Y - 40;
        Vector3[] points5 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -80)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -80)),
        ];
        var zOffset5 = 80;
        var model5 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points5.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset5),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model5);

        meshBuilder.AddBox(new Point3D(0, (845 + lowerHingeOffset3.Y), -40), 2349.8 + lowerHingeOffset2.X * 2,
            80,
            79.8);
        px1 = -1174.9f - lowerHingeOffset2.X;
        py1 = 845 + lowerHingeOffset3.Y + 40;
        px2 = -px1;
        py2 = 845 + lowerHingeOffset3.Y - 40;
        Vector3[] points6 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -80)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -80)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -80)),
        ];
        var zOffset6 = 80;
        var model6 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points6.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset6),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model6);

        meshBuilder.AddBox(
            new Point3D(-1135f - lowerHingeOffset2.X, (-167.5 + (lowerHingeOffset.Y + lowerHingeOffset3.Y) / 2),
                -40), 80,
            2104.8 - lowerHingeOffset.Y + lowerHingeOffset3.Y, 80);
        // Four lengthwise beams, each 80 wide, sit at x = ±1135 and ±515, pushed outward by
        // lowerHingeOffset2.X. They span y from −1219.9 + offset.Y to 884.9 + offset3.Y, which is
        // 2104.8 long with zero offsets.
        px1 = -1135f - lowerHingeOffset2.X - 40;
        px2 = -1135f - lowerHingeOffset2.X + 40;
        py1 = -1219.9f + lowerHingeOffset.Y;
        py2 = 884.9f + lowerHingeOffset3.Y;
        Vector3[] points7 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -79.9f)),
        ];
        var zOffset7 = -79.9000015258789;
        var model7 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points7.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset7),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model7);

        meshBuilder.AddBox(
            new Point3D(-515f - lowerHingeOffset2.X, (-167.5 + (lowerHingeOffset.Y + lowerHingeOffset3.Y) / 2),
                -40), 80,
            2104.8 - lowerHingeOffset.Y + lowerHingeOffset3.Y, 80);
        px1 = -515f - lowerHingeOffset2.X - 40;
        px2 = -515f - lowerHingeOffset2.X + 40;
        py1 = -1219.9f + lowerHingeOffset.Y;
        py2 = 884.9f + lowerHingeOffset3.Y;
        Vector3[] points8 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -79.9f)),
        ];
        var zOffset8 = -79.9000015258789;
        var model8 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points8.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset8),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model8);

        meshBuilder.AddBox(
            new Point3D(515 + lowerHingeOffset2.X, (-167.5 + (lowerHingeOffset.Y + lowerHingeOffset3.Y) / 2), -40),
            80,
            2104.8 - lowerHingeOffset.Y + lowerHingeOffset3.Y, 80);
        px1 = 515f + lowerHingeOffset2.X - 40;
        px2 = 515f + lowerHingeOffset2.X + 40;
        py1 = -1219.9f + lowerHingeOffset.Y;
        py2 = 884.9f + lowerHingeOffset3.Y;
        Vector3[] points9 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -79.9f)),
        ];
        var zOffset9 = -79.9000015258789;
        var model9 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points9.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset9),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model9);

        meshBuilder.AddBox(
            new Point3D(1135 + lowerHingeOffset2.X, (-167.5 + (lowerHingeOffset.Y + lowerHingeOffset3.Y) / 2), -40),
            80,
            2104.8 - lowerHingeOffset.Y + lowerHingeOffset3.Y, 80);
        px1 = 1135f + lowerHingeOffset2.X - 40;
        px2 = 1135f + lowerHingeOffset2.X + 40;
        py1 = -1219.9f + lowerHingeOffset.Y;
        py2 = 884.9f + lowerHingeOffset3.Y;
        Vector3[] points10 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -79.9f)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -79.9f)),
        ];
        var zOffset10 = -79.9000015258789;
        var model10 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points10.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset10),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model10);

        // Plates at z 0 extruded 15. This one sits at the −Y end, spanning x ±(320 + offset.X) and
        // y −1192 to −945 shifted by offset.Y. Two left–right twins follow between the offset2 row
        // at 355 and the offset3 row at 845, and the left twin uses −15.
        px1 = 320 + lowerHingeOffset.X;
        py1 = -1192 + lowerHingeOffset.Y;
        px2 = -320 - lowerHingeOffset.X;
        py2 = -945 + lowerHingeOffset.Y;
        Vector3[] points11 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -000)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -000)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -000)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -000)),
        ];
        var zOffset11 = 15;
        var model11 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points11.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset11),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model11);

        px1 = 1135 + lowerHingeOffset2.X;
        py1 = 355 + lowerHingeOffset2.Y;
        px2 = 820 + lowerHingeOffset3.X;
        py2 = 845 + lowerHingeOffset3.Y;
        Vector3[] points12 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -000)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -000)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -000)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -000)),
        ];
        var zOffset12 = 15;
        var model12 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points12.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset12),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model12);

        px1 = -1135f - lowerHingeOffset2.X;
        py1 = 355 + lowerHingeOffset2.Y;
        px2 = -820 - lowerHingeOffset3.X;
        py2 = 845 + lowerHingeOffset3.Y;
        Vector3[] points13 =
        [
            ThreeDMath.RotateZ90(new Vector3(px1, py1, -000)),
            ThreeDMath.RotateZ90(new Vector3(px1, py2, -000)),
            ThreeDMath.RotateZ90(new Vector3(px2, py2, -000)),
            ThreeDMath.RotateZ90(new Vector3(px2, py1, -000)),
        ];
        var zOffset13 = -15;
        var model13 = new GeometryModel3D(
            MeshBuilderHelper.BuildExtrudedPolygon(points13.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                zOffset13),
            materialDic["BaseTable"]) { BackMaterial = materialDic["BaseTable"] };
        modelGroup.Children.Add(model13);
        _ra.Children.Add(modelGroup);
    }

    #endregion

    /// <summary>
    /// Per-actuator record built once per rebuild. It holds key points in view coordinates after
    /// Transform, plus the part models whose Transform RefreshPose rewrites on each refresh. The
    /// points are never moved; RefreshPose derives posed positions from them every time.
    /// </summary>
    private class Actuator
    {
        /// <summary>
        /// UpperHinge is table-local: RefreshPose rotates it by the pose quaternion and adds the
        /// table translation.
        /// </summary>
        public Vector3 UpperHinge { get; set; }
        /// <summary>
        /// LowerHinge is used as-is, since the base never moves; it is the pivot for the lower
        /// assembly and lower shaft.
        /// </summary>
        public Vector3 LowerHinge { get; set; }
        /// <summary>
        /// The pushrod end points ride with the table; RefreshPose uses the bottom one to aim the
        /// fork toward the lower hinge.
        /// </summary>
        public Vector3 PistonRodBottomCenter { get; set; }
        public Vector3 PistonRodTopCenter { get; set; }
        /// <summary>
        /// Shell top centre in base coordinates; RefreshPose aims the line from LowerHinge through
        /// it at the posed upper hinge.
        /// </summary>
        public Vector3 PistonRodShellTopCenter { get; set; }
        /// <summary>
        /// Ends of the lower shaft's axis, ordered by InitActuator according to the mirror flag.
        /// </summary>
        public Vector3 LowerJointShaftAxisPoint1 { get; set; }
        public Vector3 LowerJointShaftAxisPoint2 { get; set; }
        public Vector3 LowerJointShaftHolePoint1 { get; set; }
        public Vector3 LowerJointShaftHolePoint2 { get; set; }
        /// <summary>
        /// HolePoint1 − HolePoint2, set once in InitActuator.
        /// </summary>
        public Vector3 LowerJointShaftHoleAxis { get; set; }
        public Vector3 UpperJointShaftAxisPoint1 { get; set; }
        public Vector3 UpperJointShaftAxisPoint2 { get; set; }
        public Vector3 UpperJointShaftHolePoint1 { get; set; }
        public Vector3 UpperJointShaftHolePoint2 { get; set; }

        /// <summary>
        /// Yields the eight mesh parts in a fixed order for InitActuator to add to _ra. IndexText
        /// is a Visual3D and is added separately.
        /// </summary>
        public IEnumerable<Model3D> Models()
        {
            yield return LowerJointShaft;
            yield return ActuatorBase;
            yield return Motor;
            yield return ActuatorShell;
            yield return UpperFork;
            yield return UpperJointShaft;
            yield return UpperJointBase;
            yield return LowerJointBase;
        }

        /// <summary>
        /// Each part is a single root that receives one Transform in RefreshPose, so pieces that
        /// must move together are built into one group.
        /// </summary>
        public Model3D LowerJointShaft { get; set; }
        public Model3D ActuatorBase { get; set; } 
        public Model3D Motor { get; set; } 
        public Model3D ActuatorShell { get; set; } 
        public Model3D UpperFork { get; set; } 
        public Model3D UpperJointShaft { get; set; } 
        public Model3D UpperJointBase { get; set; } 
        public Model3D LowerJointBase { get; set; } 
        public BillboardTextVisual3D IndexText { get; set; }

        public Model3D UpperHingePoint { get; set; } 
        public Model3D PistonRodBottomPoint { get; set; } 
        public Model3D LowerJointShaftPoint1 { get; set; } 
        public Model3D LowerJointShaftPoint2 { get; set; } 
        public Model3D LowerJointShaftPoint3 { get; set; } 
        public Model3D LowerJointShaftPoint4 { get; set; } 
        public Model3D UpperJointShaftPoint1 { get; set; } 
        public Model3D UpperJointShaftPoint2 { get; set; } 
        public Model3D UpperJointShaftPoint3 { get; set; } 
        public Model3D UpperJointShaftPoint4 { get; set; } 
    }

    /// <summary>
    /// Records a new pose for drawing on the next frame. A change counts only if some component
    /// differs from the stored one by more than 0.001; otherwise the whole call is ignored. For
    /// example, changing Roll from 10 to 10.0005 with everything else equal changes nothing, while
    /// 10.002 replaces all seven stored values at once. Nothing is drawn here; the rendering
    /// handler calls RefreshPose.
    /// </summary>
    public void SetPose(float roll, float pitch, float yaw, float surge, float sway, float heave,
        float turntableAngle = 0f)
    {
        if (Math.Abs(Roll - roll) > 0.001 || Math.Abs(Pitch - pitch) > 0.001 || Math.Abs(Yaw - yaw) > 0.001 ||
            Math.Abs(Surge - surge) > 0.001 || Math.Abs(Sway - sway) > 0.001 || Math.Abs(Heave - heave) > 0.001 ||
            Math.Abs(TurntableAngle - turntableAngle) > 0.001)
        {
            Roll = roll;
            Pitch = pitch;
            Yaw = yaw;
            Surge = surge;
            Sway = sway;
            Heave = heave;
            TurntableAngle = turntableAngle;
            // The flag is raised only on a real change, so a stream of identical poses causes no
            // refreshes.
            _needRefresh = true;
        }
    }

    /// <summary>
    /// Runs once per rendered frame on the UI thread while the control is loaded. A pending pose is
    /// applied at most once per frame, and a running camera animation is sampled from wall-clock
    /// time.
    /// </summary>
    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        if (_needRefresh)
        {
            RefreshPose();
        }

        if (_isCameraAnimationRunning)
        {
            var currentTime = DateTime.Now;
            var elapsedMs = (currentTime - _cameraAnimationStartTime).TotalMilliseconds;

            // All nine values use the same elapsedMs, so look direction, up direction and position
            // move together.
            ViewPort3d.Camera.LookDirection = new Vector3D(_daArray[0].GetValue(elapsedMs), _daArray[1].GetValue(elapsedMs),
                _daArray[2].GetValue(elapsedMs));
            ViewPort3d.Camera.UpDirection = new Vector3D(_daArray[3].GetValue(elapsedMs), _daArray[4].GetValue(elapsedMs),
                _daArray[5].GetValue(elapsedMs));
            ViewPort3d.Camera.Position = new Point3D(_daArray[6].GetValue(elapsedMs), _daArray[7].GetValue(elapsedMs),
                _daArray[8].GetValue(elapsedMs));

            // 动画结束条件
            if (elapsedMs > 700)
            {
                // Past 700 ms the animation stops and ResetCamera writes the exact home values, so
                // the final view does not depend on whatever was sampled on the last frame.
                _isCameraAnimationRunning = false;
                ResetCamera();
            }
        }
    }

    /// <summary>
    /// Applies the stored pose to every moving part by assigning Transforms, without rebuilding any
    /// geometry. The table, turntable, upper bracket and fork follow the pose. The lower assembly
    /// and lower shaft only rotate about the fixed lower hinge, so each actuator stays aimed
    /// between its two hinges.
    /// </summary>
    private void RefreshPose()
    {
        _needRefresh = false;
        // The table's pose: a rotation from Roll, Pitch and Yaw, then a translation by Surge, Sway
        // and ZopTableZMiddle + Heave. Transform3DGroup applies its children in order, so the
        // table turns about its local origin before being moved. Even with zero Surge, Sway and
        // Heave, the table is still lifted by ZopTableZMiddle.
        var groupTransform = new Transform3DGroup();
        var rotation = new QuaternionRotation3D(ThreeDMath.MakeQuaternion(Roll, Pitch, Yaw));
        groupTransform.Children.Add(new RotateTransform3D(rotation));
        groupTransform.Children.Add(new TranslateTransform3D(Surge, Sway, StructureData.ZopTableZMiddle + Heave));
        _topTableModel.Transform = groupTransform;

        // The turntable turns by −TurntableAngle about its local Z and then takes the table's
        // transform, so it spins on the tilted table.
        var rotateTransformGroup = new Transform3DGroup();
        var rotateTransform = new RotateTransform3D(
            new QuaternionRotation3D(ThreeDMath.MakeQuaternion(0, 0, -TurntableAngle)));
        rotateTransformGroup.Children.Add(rotateTransform);
        rotateTransformGroup.Children.Add(groupTransform);
        _turntableModel.Transform = rotateTransformGroup;
        // The marker shares the turntable's transform group instance, so both always move
        // identically.
        _turntablePointModel.Transform = rotateTransformGroup;

        for (var i = 0; i < 6; i++)
        {
            var actuator = _actuators[i];
            // Slots are null before the first InitStructure, while SetPose may already have raised
            // the refresh flag.
            if (actuator is null)
            {
                continue;
            }

            // The upper bracket is fixed to the table and takes the table's transform unchanged.
            actuator.UpperJointBase.Transform = groupTransform;
            // q, from ThreeDMath.MakeQuaternionLikeWpf, is what this loop uses to move table-fixed
            // points by hand. Adding the same translation as groupTransform gives the posed world
            // position of the upper hinge and the pushrod bottom, and upperHingeLocal holds the
            // posed hinge as a WPF point.
            var q = ThreeDMath.MakeQuaternionLikeWpf(Roll, Pitch, Yaw);
            var upperHingeAfter = Vector3.Transform(actuator.UpperHinge, q);
            upperHingeAfter += new Vector3(Surge, Sway,
                StructureData.ZopTableZMiddle + Heave);
            var upperHingeLocal = new Point3D(upperHingeAfter.X, upperHingeAfter.Y,
                upperHingeAfter.Z);
            var piPointAfter =
                Vector3.Transform(actuator.PistonRodBottomCenter, q);
            piPointAfter += new Vector3(Surge, Sway,
                StructureData.ZopTableZMiddle + Heave);
            // q2 is computed from the posed upper hinge, the posed pushrod bottom and the fixed
            // lower hinge. Applied as a rotation about upperHingeLocal, it swings the fork so the
            // pushrod bottom turns toward the line to the lower hinge.
            var q2 = ThreeDMath.RotationFromP1ToLineOfP2(upperHingeAfter, piPointAfter,
                actuator.LowerHinge, 1E-06f);
            piPointAfter = ThreeDMath.RotatePoint(piPointAfter, upperHingeAfter, q2);
            var rg1 = new Transform3DGroup();
            rg1.Children.Add(groupTransform);
            rg1.Children.Add(new RotateTransform3D(
                new QuaternionRotation3D(new System.Windows.Media.Media3D.Quaternion
                    { W = q2.W, X = q2.X, Y = q2.Y, Z = q2.Z }), upperHingeLocal));
            // rg1 applies the table transform first and the q2 swing second, so the swing pivots
            // on the hinge's posed world position.
            actuator.UpperFork.Transform = rg1;
            // qn is computed from the lower hinge, the shell's top centre and the posed upper
            // hinge, and it pivots the lower assembly about the lower hinge toward the upper one.
            // The local named upperHinge holds the lower hinge's coordinates and serves as the
            // pivot.
            var qn = ThreeDMath.RotationFromP1ToLineOfP2(actuator.LowerHinge,
                actuator.PistonRodShellTopCenter,
                upperHingeAfter, 1E-06f);
            var rg2 = new Transform3DGroup();
            var upperHinge =
                new Point3D(actuator.LowerHinge.X, actuator.LowerHinge.Y, actuator.LowerHinge.Z);
            var rr2 = new RotateTransform3D(
                new QuaternionRotation3D(new System.Windows.Media.Media3D.Quaternion
                    { W = qn.W, X = qn.X, Y = qn.Y, Z = qn.Z }),
                upperHinge);
            rg2.Children.Add(rr2);
            // Base, motor and shell share rg2, so they swing together as one rigid unit.
            actuator.ActuatorBase.Transform = rg2;
            actuator.Motor.Transform = rg2;
            actuator.ActuatorShell.Transform = rg2;
            // The lower shaft's bore is turned onto the normal of the plane holding the shaft axis
            // and the actuator line from the lower hinge to the posed upper hinge. The axis order
            // set by the mirror flag decides which way that normal points.
            var tempNormal =
                Vector3.Cross(
                    Vector3.Normalize(actuator.LowerJointShaftAxisPoint2 -
                                      actuator.LowerJointShaftAxisPoint1),
                    Vector3.Normalize(upperHingeAfter - actuator.LowerHinge));
            var qn1 =
                ThreeDMath.FromTo(actuator.LowerJointShaftHoleAxis, tempNormal, 1E-06f);
            // No table transform here: the lower shaft only rotates about the lower hinge.
            actuator.LowerJointShaft.Transform = new RotateTransform3D(
                new QuaternionRotation3D(new System.Windows.Media.Media3D.Quaternion
                    { W = qn1.W, X = qn1.X, Y = qn1.Y, Z = qn1.Z }),
                upperHinge);
            // The upper shaft repeats the construction in the posed frame. Its axis and hole
            // points are moved by q plus the table translation. The normal is the cross product of
            // the posed axis with the direction toward the lower hinge, the reverse of the order
            // used for the lower shaft.
            var p1 = Vector3.Transform(actuator.UpperJointShaftAxisPoint2, q) +
                     new Vector3(Surge, Sway, StructureData.ZopTableZMiddle + Heave);
            var p2 = Vector3.Transform(actuator.UpperJointShaftAxisPoint1, q);
            p2 += new Vector3(Surge, Sway, StructureData.ZopTableZMiddle + Heave);
            tempNormal = Vector3.Cross(Vector3.Normalize(p1 - p2),
                Vector3.Normalize(actuator.LowerHinge - upperHingeAfter));
            var p3 = Vector3.Transform(actuator.UpperJointShaftHolePoint1, q) +
                     new Vector3(Surge, Sway, StructureData.ZopTableZMiddle + Heave);
            var p4 = Vector3.Transform(actuator.UpperJointShaftHolePoint2, q);
            p4 += new Vector3(Surge, Sway, StructureData.ZopTableZMiddle + Heave);
            // The posed bore direction is normalised here before being turned onto the normal.
            qn1 = ThreeDMath.FromTo(Vector3.Normalize(p3 - p4), tempNormal, 1E-06f);
            var tg1 = new Transform3DGroup();
            tg1.Children.Add(groupTransform);
            tg1.Children.Add(new RotateTransform3D(
                new QuaternionRotation3D(new System.Windows.Media.Media3D.Quaternion
                    { W = qn1.W, X = qn1.X, Y = qn1.Y, Z = qn1.Z }),
                upperHingeLocal));
            // tg1 applies the table transform first and the bore rotation about the posed hinge
            // second, the same order as the fork.
            actuator.UpperJointShaft.Transform = tg1;
        }
    }
}
