/*
 * Draws a four-actuator motion platform in a HelixToolkit viewport: a rectangular beam frame, plus
 * one translucent shell, pushrod and joint markers at each corner. InitStructure stores the
 * dimensions and builds everything into the shared group _ra through InitModels. SetPose stores
 * the pose and raises _needRefresh. While the control is loaded, CompositionTarget_Rendering runs
 * on every WPF render frame: it calls RefreshPose to apply the pose as transforms, and it steps
 * the camera animation started by ResetCameraWithAnimation. InitModels clears and refills the same
 * _ra instance each time, so the visual's content stays the same object.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using ValteNo.CommonModule;
using Brushes = System.Windows.Media.Brushes;
using Material = System.Windows.Media.Media3D.Material;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace MotionHost.ThreeD
{
    public partial class FourAxisView : UserControl
    {
        /// <summary>
        /// Multiplying degrees by DegToRad gives radians, and RadToDeg does the reverse, both in
        /// single precision.
        /// </summary>
        public const float DegToRad = 17.453292E-3F;
        public const float RadToDeg = 57.295776F;

        /// 四轴平台属性
        private float _fourAxesLongSide;
        /// <summary>
        /// All dimensions are set together by InitStructure and read when InitModels rebuilds the
        /// models, so they must be assigned before the first build.
        /// </summary>
        private float _fourAxesWideSide;
        /// <summary>
        /// Height of each top joint and the pushrod top in the unposed model; the shell base is 15%
        /// of it and the frame height is 35% of it.
        /// </summary>
        private float _zeroLength;
        private float _stroke;
        /// <summary>
        /// Half the stroke, added to Heave in RefreshPose so that a Heave of zero lifts the
        /// platform to mid-stroke.
        /// </summary>
        private float _midStroke;
        private float _actuatorRadius;
        private float _frameSquareCylinderRadius;
        /// <summary>
        /// Z height of the frame beams and of the rotation centre used in RefreshPose; always 0.35
        /// times _zeroLength.
        /// </summary>
        private float _midHeave;
        private float _pushrodRadius;

        /// 相机动画属性
        private const double LookDirectionX = 930.93;
        /// <summary>
        /// Target camera pose, written directly by ResetCamera and used as the end values of the
        /// reset animation.
        /// </summary>
        private const double LookDirectionY = 883.42;
        private const double LookDirectionZ = -725.36;
        private const double UpDirectionX = 0.36;
        private const double UpDirectionY = 0.34;
        private const double UpDirectionZ = 0.87;
        private const double PositionX = -3270.27;
        private const double PositionY = -3193.64;
        private const double PositionZ = 3042.24;
        /// <summary>
        /// Placed in the viewport once by the constructor; each build sets its Content to _ra.
        /// </summary>
        private readonly ModelVisual3D _mainModelVisual3D = new ModelVisual3D();
        /// <summary>
        /// Nine camera animations: indices 0 to 2 are the look direction, 3 to 5 the up direction
        /// and 6 to 8 the position (X, Y, Z each). They are filled by ResetCameraWithAnimation and
        /// sampled every frame while the animation runs.
        /// </summary>
        private readonly DoubleAnimation[] _daArray = new DoubleAnimation[9];
        private bool _isCameraAnimationRunning;
        /// <summary>
        /// Start time of the camera animation; elapsed milliseconds from it are the sample time for
        /// every entry of _daArray.
        /// </summary>
        private DateTime _cameraAnimationStartTime;

        /// 需要刷新
        private bool _needRefresh;

        /// 模型
        private readonly Model3DGroup _ra = new Model3DGroup();
        /// <summary>
        /// Kept so that RefreshPose can set the frame's transform; it is replaced on every build
        /// and starts as an empty group, so a transform on it before InitStructure draws nothing.
        /// </summary>
        private Model3D _mainFrame = new Model3DGroup();
        /// <summary>
        /// Replaced by InitAxisGroup; billboard text is a Visual3D, so these labels are children of
        /// _mainModelVisual3D rather than of _ra.
        /// </summary>
        private BillboardTextVisual3D _labelX = new BillboardTextVisual3D();
        private BillboardTextVisual3D _labelY = new BillboardTextVisual3D();
        private BillboardTextVisual3D _labelZ = new BillboardTextVisual3D();

        /// <summary>
        /// Holds one entry per corner in slots 0 to 3; the slots stay null until InitActuators
        /// runs, and the render handler checks for that.
        /// </summary>
        private readonly Actuator[] _actuators = new Actuator[4];

        /// <summary>
        /// Groups one corner's models with its unposed top and bottom joint positions. RefreshPose
        /// uses those positions to work out how far to shift the pushrod.
        /// </summary>
        private class Actuator
        {
            public Model3DGroup Shell { get; set; } = null!;
            public Model3DGroup Pushrod { get; set; } = null!;
            public Vector3 TopVector { get; set; }
            public Vector3 BottomVector { get; set; }
            public GeometryModel3D TopPoint { get; set; } = null!;
            public GeometryModel3D BottomPoint { get; set; } = null!;
            public GeometryModel3D BottomPointBlue { get; set; } = null!;
        }

        public FourAxisView()
        {
            // Only the origin sphere and an empty visual are added here; the platform appears
            // after InitStructure or Reload builds it.
            InitializeComponent();

            // 添加原点及球体
            var sphereMeshBuilder = new MeshBuilder(true, true);
            var point3D = new Point3D(0, 0, 0);
            sphereMeshBuilder.AddSphere(point3D, 25);

            var sphereModel3D = new GeometryModel3D(sphereMeshBuilder.ToMesh(false), Materials.Red);
            var sphereVisual3D = new ModelVisual3D { Content = sphereModel3D };

            // Turning on the fixed rotation point and swapping the gestures makes the right mouse
            // button orbit and the left button pan.
            ViewPort3d.FixedRotationPointEnabled = true;
            ViewPort3d.RotateGesture = new MouseGesture(MouseAction.RightClick);
            ViewPort3d.PanGesture = new MouseGesture(MouseAction.LeftClick);
            ViewPort3d.Children.Add(sphereVisual3D);
            ViewPort3d.Children.Add(_mainModelVisual3D);
            // Puts the camera on the target pose at once, with no animation.
            ResetCamera();

            // Hooking the static Rendering event only while the control is loaded avoids per-frame
            // work when it is not shown. Unhooking it on unload keeps the static event from
            // holding a reference to this control.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering += CompositionTarget_Rendering;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
        }

        /// <summary>
        /// A CLR wrapper over a dependency property with a default of false, so it can be set from
        /// XAML or by binding.
        /// </summary>
        public bool ShowFrameRate
        {
            get => (bool)GetValue(ShowFrameRateProperty);
            set => SetValue(ShowFrameRateProperty, value);
        }

        public static readonly DependencyProperty ShowFrameRateProperty =
            DependencyProperty.Register("ShowFrameRate", typeof(bool), typeof(FourAxisView), new PropertyMetadata(
                defaultValue: false, PropertyChangedCallback));

        private static void PropertyChangedCallback(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// 初始化支柱尺寸布局
        /// </summary>
        public void InitStructure(float fourAxesLongSide, float fourAxesWideSide,
            float zeroLength, float stroke, float actuatorRadius,
            float frameSquareCylinderRadius, float pushrodRadius)
        {
            // Only stores values here; the geometry is rebuilt below from these fields.
            _fourAxesLongSide = fourAxesLongSide;
            _fourAxesWideSide = fourAxesWideSide;
            _zeroLength = zeroLength;
            _stroke = stroke;
            // Example: a stroke of 200 gives _midStroke 100.
            _midStroke = stroke / 2;
            _actuatorRadius = actuatorRadius;
            _frameSquareCylinderRadius = frameSquareCylinderRadius;
            // Example: _zeroLength 800 gives _midHeave 280.
            _midHeave = _zeroLength * 0.35F;
            _pushrodRadius = pushrodRadius;
            // Invoke runs the build on the UI thread and blocks until it finishes, so a caller on
            // another thread can use this method. Exceptions from InitModels reach the caller
            // through Invoke.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _mainModelVisual3D.Content = InitModels();
            });
            // InitModels has already applied the pose and cleared the flag; setting it again makes
            // the next render frame apply the pose once more.
            _needRefresh = true;
        }

        public void Reload()
        {
            // Rebuilds from the stored dimensions on the calling thread. Unlike InitStructure it
            // does not go through the dispatcher, so it must be called on the UI thread that owns
            // the visual.
            _mainModelVisual3D.Content = InitModels();
        }

        public void ResetCameraWithAnimation()
        {
            // Each of the nine animations runs from the camera's current component to its target
            // constant over 700 with the same easing. The render handler samples them with elapsed
            // milliseconds and ends the run once more than 700 ms have passed.
            _daArray[0] = new DoubleAnimation(ViewPort3d.Camera.LookDirection.X, LookDirectionX, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[1] = new DoubleAnimation(ViewPort3d.Camera.LookDirection.Y, LookDirectionY, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[2] = new DoubleAnimation(ViewPort3d.Camera.LookDirection.Z, LookDirectionZ, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[3] = new DoubleAnimation(ViewPort3d.Camera.UpDirection.X, UpDirectionX, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[4] = new DoubleAnimation(ViewPort3d.Camera.UpDirection.Y, UpDirectionY, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[5] = new DoubleAnimation(ViewPort3d.Camera.UpDirection.Z, UpDirectionZ, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[6] = new DoubleAnimation(ViewPort3d.Camera.Position.X, PositionX, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[7] = new DoubleAnimation(ViewPort3d.Camera.Position.Y, PositionY, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            _daArray[8] = new DoubleAnimation(ViewPort3d.Camera.Position.Z, PositionZ, 700)
            {
                Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1)
            };
            // The start time and flag are set only after all nine animations are in place, so the
            // render handler never samples an empty slot.
            _cameraAnimationStartTime = DateTime.Now;
            _isCameraAnimationRunning = true;
        }

        private void ResetCamera()
        {
            // Also used as the last step of the animation, so the camera ends exactly on the
            // target, whatever value the last eased sample gave.
            ViewPort3d.Camera.LookDirection = new Vector3D(LookDirectionX, LookDirectionY, LookDirectionZ);
            ViewPort3d.Camera.UpDirection = new Vector3D(UpDirectionX, UpDirectionY, UpDirectionZ);
            ViewPort3d.Camera.Position = new Point3D(PositionX, PositionY, PositionZ);
        }

        /// <summary>
        /// Called by InitModels with _ra after the frame and actuators are built, so callers can
        /// add their own models. _ra is cleared on every build, so the extras are added again each
        /// time through this callback.
        /// </summary>
        public Action<Model3DGroup> InitExtModels { get; set; }

        /// <summary>
        /// 初始化 3D 模型
        /// </summary>
        private Model3DGroup InitModels()
        {
            try
            {
                // Clearing both collections first stops a rebuild from duplicating models or axis
                // labels.
                _ra.Children.Clear();
                _mainModelVisual3D.Children.Clear();
                // Materials are created fresh on each build, and the dictionary is passed down to
                // every builder that looks up parts by key.
                var materialDic = InitMaterials();
                // The frame must be built before RefreshPose below, because RefreshPose sets the
                // transform on _mainFrame.
                InitMainFrame(materialDic);
                InitActuators(materialDic);
                InitExtModels?.Invoke(_ra);
                // Applies the current pose at once, so rebuilt models do not flash in the rest
                // position. It needs all four actuator slots, which InitActuators has just filled.
                RefreshPose();
            }
            catch (Exception e)
            {
                // Logs the exception to the console, then rethrows it with its original stack, so
                // the caller still sees the failure.
                Console.WriteLine(e);
                throw;
            }

            // Returns the same _ra instance on every build, so setting Content again changes no
            // reference.
            return _ra;
        }

        /// <summary>
        /// 初始化材质
        /// </summary>
        private static Dictionary<string, Material> InitMaterials()
        {
            // Maps part names to materials, and several keys share one instance. A lookup with a
            // key that is not added here throws KeyNotFoundException.
            var materialDict = new Dictionary<string, Material>();

            // 电机
            var motorBlackBrush =new SolidColorBrush(Color.FromRgb(60, 60, 60));
            var motorBlackMaterial = new MaterialGroup();
            motorBlackMaterial.Children.Add(new EmissiveMaterial(motorBlackBrush));
            motorBlackMaterial.Children.Add(new DiffuseMaterial(motorBlackBrush));
            motorBlackMaterial.Children.Add(new SpecularMaterial(motorBlackBrush, 100));
            // Freezing makes the material read-only, which lets the same instance be shared by
            // every part listed below.
            motorBlackMaterial.Freeze();

            // These six keys point to one frozen material.
            materialDict.Add("LowerHingeShaft", motorBlackMaterial);
            materialDict.Add("Motor", motorBlackMaterial);
            materialDict.Add("UpperHingeFork", motorBlackMaterial);
            materialDict.Add("UpperHingeShaft", motorBlackMaterial);
            materialDict.Add("UpperHingeBase", motorBlackMaterial);
            materialDict.Add("LowerHingeBase", motorBlackMaterial);

            // 执行器基座
            var actuatorBaseBrush =new SolidColorBrush(Color.FromRgb(160, 160, 160));
            var actuatorBaseMaterial = new MaterialGroup();
            actuatorBaseMaterial.Children.Add(new EmissiveMaterial(actuatorBaseBrush));
            actuatorBaseMaterial.Children.Add(new DiffuseMaterial(actuatorBaseBrush));
            actuatorBaseMaterial.Children.Add(new SpecularMaterial(actuatorBaseBrush, 100));
            actuatorBaseMaterial.Freeze();

            materialDict.Add("ActuatorBase", actuatorBaseMaterial);

            // 推杆
            var pushrodMaterial = new MaterialGroup();
            pushrodMaterial.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.Gray)));
            pushrodMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 80));
            pushrodMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 40));
            // The pushrod material combines a grey diffuse layer with two white specular layers of
            // power 80 and 40.
            pushrodMaterial.Freeze();

            materialDict.Add("Pushrod", pushrodMaterial);

            // 执行器外壳
            var shellMaterial =
                MaterialHelper.CreateMaterial(new SolidColorBrush(Color.FromRgb(59, 130, 246)), opacity: 0.4);
            materialDict.Add("ActuatorShell", shellMaterial);

            // DiffuseMaterial
            var color = new DiffuseMaterial(Brushes.IndianRed);
            color.Freeze();
            materialDict.Add("IndianRed", color);

            // DiffuseMaterial
            var tableColor =new SolidColorBrush(Color.FromRgb(150, 150, 150));
            var tableMaterial = new MaterialGroup();
            tableMaterial.Children.Add(new EmissiveMaterial(tableColor));
            tableMaterial.Children.Add(new DiffuseMaterial(tableColor));
            tableMaterial.Children.Add(new SpecularMaterial(tableColor, 100));
            tableMaterial.Freeze();
            // The three table keys share this one frozen grey material.
            materialDict.Add("BaseTable", tableMaterial);
            materialDict.Add("TopTable", tableMaterial);
            materialDict.Add("Turntable", tableMaterial);

            return materialDict;
        }

        /// <summary>
        /// 初始化XYZ轴
        /// </summary>
        private Model3D InitAxisGroup()
        {
            // Builds X, Y and Z arrows from a base at z = 82. Each shaft is 350 long, and each
            // cone is 40 long and starts at 320, so its tip lands at 360. The labels sit 50 beyond
            // the shaft ends, at 400 on X and Y and at 492 on Z.
            var axisGroup = new Model3DGroup();

            var redColor = new SolidColorBrush(Color.FromRgb(150, 75, 75));
            redColor.Freeze();
            var xMeshBuilder = new MeshBuilder();
            xMeshBuilder.AddCylinder(new Point3D(0, 0, 82), new Point3D(350, 0, 82), 8, 4);
            xMeshBuilder.AddCone(new Point3D(320, 0, 82), new Vector3D(1, 0, 0), 16, 0, 40, true, true, 8);
            var xAxis = new GeometryModel3D(xMeshBuilder.ToMesh(), MaterialHelper.CreateMaterial(redColor));
            axisGroup.Children.Add(xAxis);

            var greenColor = new SolidColorBrush(Color.FromRgb(75, 150, 75));
            greenColor.Freeze();
            var yMeshBuilder = new MeshBuilder();
            yMeshBuilder.AddCylinder(new Point3D(0, 0, 82), new Point3D(0, 350, 82), 8, 4);
            yMeshBuilder.AddCone(new Point3D(0, 320, 82), new Vector3D(0, 1, 0), 16, 0, 40, true, true, 8);
            var yAxis = new GeometryModel3D(yMeshBuilder.ToMesh(), MaterialHelper.CreateMaterial(greenColor));
            axisGroup.Children.Add(yAxis);

            var blueColor = new SolidColorBrush(Color.FromRgb(75, 75, 150));
            blueColor.Freeze();
            var zMeshBuilder = new MeshBuilder();
            zMeshBuilder.AddCylinder(new Point3D(0, 0, 82), new Point3D(0, 0, 432), 8, 4);
            zMeshBuilder.AddCone(new Point3D(0, 0, 402), new Vector3D(0, 0, 1), 16, 0, 40, true, true, 8);
            var zAxis = new GeometryModel3D(zMeshBuilder.ToMesh(), MaterialHelper.CreateMaterial(blueColor));
            axisGroup.Children.Add(zAxis);

            // The labels go straight onto _mainModelVisual3D because BillboardTextVisual3D is a
            // Visual3D and cannot be part of the returned Model3DGroup.
            _labelX = new BillboardTextVisual3D
            {
                Text = "X",
                Foreground = redColor,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Transparent,
                Position = new Point3D(400, 0, 82)
            };
            _mainModelVisual3D.Children.Add(_labelX);
            _labelY = new BillboardTextVisual3D
            {
                Text = "Y",
                Foreground = greenColor,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Transparent,
                Position = new Point3D(0, 400, 82)
            };
            _mainModelVisual3D.Children.Add(_labelY);
            _labelZ = new BillboardTextVisual3D
            {
                Text = "Z",
                Foreground = blueColor,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = Brushes.Transparent,
                Position = new Point3D(0, 0, 492)
            };
            _mainModelVisual3D.Children.Add(_labelZ);

            return axisGroup;
        }

        /// <summary>
        /// Builds four square-section beams at height _midHeave, each 2 times
        /// _frameSquareCylinderRadius thick, forming a rectangle that reaches 120 beyond the
        /// corners along the long side. Example: long side 1000, wide side 600, actuator radius 50,
        /// frame radius 20 and zero length 800 give a beam height of 260 to 300.
        /// </summary>
        private void InitMainFrame(Dictionary<string, Material> materialDic)
        {
            var mainModel3DGroup = new Model3DGroup();
            var halfLongSide = _fourAxesLongSide / 2;
            var halfWideSide = _fourAxesWideSide / 2;

            // 上面
            var x1 = -halfLongSide - 120;
            var length1 = _fourAxesLongSide + 240;
            // The long beam's outer face sits one actuator radius inside the half width. With the
            // example: y1 = 250 and wide1 = 210.
            var y1 = halfWideSide + -_actuatorRadius;
            var wide1 = y1 - _frameSquareCylinderRadius * 2;
            var z1S = _midHeave - _frameSquareCylinderRadius;
            var z1X = _midHeave + _frameSquareCylinderRadius;
            var point1 = new List<Point3D>
            {
                new Point3D(x1, y1, z1S),
                new Point3D(x1, y1, z1X),
                new Point3D(x1, wide1, z1X),
                new Point3D(x1, wide1, z1S)
            };
            var model1 = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(point1.ToArray(), length1, 0.001, 0.001),
                materialDic["BaseTable"])
            {
                BackMaterial = materialDic["BaseTable"]
            };
            mainModel3DGroup.Children.Add(model1);

            // 下面
            var x2 = -halfLongSide - 120;
            var length2 = _fourAxesLongSide + 240;
            // Mirror of the first beam on the negative Y side: y2 = -250 and wide2 = -210 in the
            // example. It is extruded by the negated length, matching the mirrored profile.
            var y2 = -halfWideSide + _actuatorRadius;
            var wide2 = y2 + _frameSquareCylinderRadius * 2;
            var z2S = _midHeave - _frameSquareCylinderRadius;
            var z2X = _midHeave + _frameSquareCylinderRadius;
            var point2 = new List<Point3D>
            {
                new Point3D(x2, y2, z2S),
                new Point3D(x2, y2, z2X),
                new Point3D(x2, wide2, z2X),
                new Point3D(x2, wide2, z2S)
            };
            var model2 = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(point2.ToArray(), -length2, 0.001, 0.001),
                materialDic["BaseTable"])
            {
                BackMaterial = materialDic["BaseTable"]
            };
            mainModel3DGroup.Children.Add(model2);

            // 右面
            var x3 = -halfWideSide + _actuatorRadius + _frameSquareCylinderRadius * 2;
            var length3 = halfWideSide - _actuatorRadius - _frameSquareCylinderRadius * 2 - x3;
            var y3 = halfLongSide - _frameSquareCylinderRadius * 2 + 120;
            var wide3 = halfLongSide + 120;
            var z3S = _midHeave - _frameSquareCylinderRadius;
            var z3X = _midHeave + _frameSquareCylinderRadius;
            // The profile is built with the names swapped: y3 and wide3 are X values (580 to 620
            // in the example) and x3 is the Y value. This places the short beam at the positive X
            // end.
            var point3 = new List<Point3D>
            {
                new Point3D(y3, x3, z3S),
                new Point3D(y3, x3, z3X),
                new Point3D(wide3, x3, z3X),
                new Point3D(wide3, x3, z3S)
            };
            var model3 = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(point3.ToArray(), length3, 0.001, 0.001),
                materialDic["BaseTable"])
            {
                BackMaterial = materialDic["BaseTable"]
            };
            mainModel3DGroup.Children.Add(model3);

            // 左面
            var x4 = -halfWideSide + _actuatorRadius + _frameSquareCylinderRadius * 2;
            var length4 = halfWideSide - _actuatorRadius - _frameSquareCylinderRadius * 2 - x4;
            // The same as the previous beam, mirrored to the negative X end: y4 = -580 and wide4 =
            // -620 in the example, extruded by -420.
            var y4 = -halfLongSide + _frameSquareCylinderRadius * 2 - 120;
            var wide4 = -halfLongSide - 120;
            var z4S = _midHeave - _frameSquareCylinderRadius;
            var z4X = _midHeave + _frameSquareCylinderRadius;
            var point4 = new List<Point3D>
            {
                new Point3D(y4, x4, z4S),
                new Point3D(y4, x4, z4X),
                new Point3D(wide4, x4, z4X),
                new Point3D(wide4, x4, z4S)
            };
            var model4 = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(point4.ToArray(), -length4, 0.001, 0.001),
                materialDic["BaseTable"])
            {
                BackMaterial = materialDic["BaseTable"]
            };
            mainModel3DGroup.Children.Add(model4);

            // The whole frame is kept as one group so that RefreshPose moves it with a single
            // transform.
            _mainFrame = mainModel3DGroup;
            _ra.Children.Add(mainModel3DGroup);
        }

        /// <summary>
        /// 初始化执行器
        /// </summary>
        private void InitActuators(Dictionary<string, Material> materialDic)
        {
            // Each call builds one corner and adds its models to _ra, so _ra's child order is the
            // frame first and then each actuator in index order.
            _actuators[0] = InitActuator(materialDic, 0);
            _actuators[1] = InitActuator(materialDic, 1);
            _actuators[2] = InitActuator(materialDic, 2);
            _actuators[3] = InitActuator(materialDic, 3);
        }

        private Actuator InitActuator(Dictionary<string, Material> materialDic, int index)
        {
            var halfLongSide = _fourAxesLongSide / 2;
            var halfWideSide = _fourAxesWideSide / 2;

            // Index 2 takes this default and sits at corner (-half long, -half wide). Index 0 is
            // (+,+), index 1 is (+,-) and index 3 is (-,+).
            float x = -halfLongSide, y = -halfWideSide;
            if (index == 0)
            {
                x = halfLongSide;
                y = halfWideSide;
            }
            else if (index == 1)
            {
                x = halfLongSide;
                y = -halfWideSide;
            }
            else if (index == 3)
            {
                x = -halfLongSide;
                y = halfWideSide;
            }
            else if (index == 4)
            {
                x = -halfLongSide;
                y = -halfWideSide;
            }

            // The models are built in unposed coordinates; RefreshPose moves them only through
            // transforms. The stored vectors mark the joint at z = 0 and the top at _zeroLength.
            var actuator = new Actuator
            {
                Shell = InitActuatorShell(materialDic, index, x, y),
                Pushrod = InitPushrod(materialDic, index, x, y),
                TopPoint = InitTopPoint(materialDic, index, x, y),
                BottomPoint = InitBottomPoint(materialDic, index, x, y),
                BottomPointBlue = InitBottomPoint2(materialDic, index, x, y),
                BottomVector = new Vector3(x, y, 0),
                TopVector = new Vector3(x, y, _zeroLength)
            };

            // Five models per corner are added to _ra, so a rebuild that clears _ra also removes
            // them.
            _ra.Children.Add(actuator.Shell);
            _ra.Children.Add(actuator.Pushrod);
            _ra.Children.Add(actuator.TopPoint);
            _ra.Children.Add(actuator.BottomPoint);
            _ra.Children.Add(actuator.BottomPointBlue);

            return actuator;
        }

        private Model3DGroup InitActuatorShell(Dictionary<string, Material> materialDic, int index, float x, float y)
        {
            var actuatorShell = new Model3DGroup();

            // Example: _zeroLength 800 gives a shell base height of 120 and a shell length of 680.
            var actuatorHeight = _zeroLength * 0.15F;
            var actuatorShellHeight = _zeroLength - actuatorHeight;

            // The shell's square cross-section is 2 times _actuatorRadius on each side, centred on
            // the corner. It is extruded by the negated shell length from the plane z =
            // actuatorHeight.
            var shell = new GeometryModel3D(MeshBuilderHelper
                .BuildExtrudedPolygon(new[]
                {
                    new Point3D(x + _actuatorRadius, y + _actuatorRadius, actuatorHeight),
                    new Point3D(x + _actuatorRadius, y - _actuatorRadius, actuatorHeight),
                    new Point3D(x - _actuatorRadius, y - _actuatorRadius, actuatorHeight),
                    new Point3D(x - _actuatorRadius, y + _actuatorRadius, actuatorHeight)
                }, -actuatorShellHeight, 0.001, 0.001), materialDic["ActuatorShell"])
            {
                BackMaterial = materialDic["ActuatorShell"]
            };
            actuatorShell.Children.Add(shell);

            var meshBuilder = new MeshBuilder();
            // The disc is 4 units thick with both ends capped, and its radius is 8 larger than the
            // pushrod's, so the rod appears to pass through it.
            meshBuilder.AddCylinder(new Point3D(x, y, actuatorHeight), new Point3D(x, y, actuatorHeight - 4), _pushrodRadius + 8, 32,
                true, true); // 内嵌推杆装配口，防止看到内部图形
            
            var cylinder = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["ActuatorBase"])
            {
                BackMaterial = materialDic["ActuatorBase"]
            };
            actuatorShell.Children.Add(cylinder);

            return actuatorShell;
        }

        private Model3DGroup InitPushrod(Dictionary<string, Material> materialDic, int index, float x, float y)
        {
            var pushrodModel3DGroup = new Model3DGroup();

            var meshBuilder = new MeshBuilder();
            // The rod runs along the corner's vertical line, from z = _pushrodRadius up to 10
            // below _zeroLength. RefreshPose later moves it through its transform.
            meshBuilder.AddCylinder(new Point3D(x, y, _pushrodRadius), new Point3D(x, y, _zeroLength - 10), _pushrodRadius, 32,
                true, true);
            var pushrodModel3D = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["Pushrod"])
            {
                BackMaterial = materialDic["Pushrod"]
            };
            pushrodModel3DGroup.Children.Add(pushrodModel3D);
            
            // 圆球顶盖
            meshBuilder.AddSphere(new Point3D(x, y, _pushrodRadius), _pushrodRadius, 32, 32);
            var pushrodModel3D1 = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["Pushrod"])
            {
                BackMaterial = materialDic["Pushrod"]
            };
            pushrodModel3DGroup.Children.Add(pushrodModel3D1);

            return pushrodModel3DGroup;
        }

        /// <summary>
        /// 初始化球接头位置（上连接点）
        /// </summary>
        private GeometryModel3D InitTopPoint(Dictionary<string, Material> materialDic, int index, float x,
            float y)
        {
            // A white marker of radius 5 at the unposed top joint. RefreshPose sets no transform
            // on it, so it stays where it is built.
            var mb = new MeshBuilder(true, true);
            mb.AddSphere(new Point3D(x, y, _zeroLength), 5);

            var point = new GeometryModel3D(mb.ToMesh(), Materials.White);
            return point;
        }

        /// <summary>
        /// 初始化球接头位置（下连接点）
        /// </summary>
        private GeometryModel3D InitBottomPoint(Dictionary<string, Material> materialDic, int index, float x,
            float y)
        {
            // A red marker of radius 5 at the unposed bottom joint on z = 0, placed like the top
            // marker and likewise left untransformed by RefreshPose.
            var mb = new MeshBuilder(true, true);
            mb.AddSphere(new Point3D(x, y, 0), 5);

            var point = new GeometryModel3D(mb.ToMesh(), Materials.Red);
            return point;
        }

        /// <summary>
        /// 初始化球接头位置（下连接点, 蓝色用作显示万向节）
        /// </summary>
        private GeometryModel3D InitBottomPoint2(Dictionary<string, Material> materialDic, int index, float x,
            float y)
        {
            // Same position and size as the red bottom marker, in blue; both spheres are drawn at
            // the same spot.
            var mb = new MeshBuilder(true, true);
            mb.AddSphere(new Point3D(x, y, 0), 5);

            var point = new GeometryModel3D(mb.ToMesh(), Materials.Blue);
            return point;
        }

        /// <summary>
        /// 横滚
        /// </summary>
        public float Roll { get; private set; }

        /// <summary>
        /// 俯仰
        /// </summary>
        public float Pitch { get; private set; }

        /// <summary>
        /// 偏航
        /// </summary>
        public float Yaw { get; private set; }

        /// <summary>
        /// 纵向
        /// </summary>
        public float Surge { get; private set; }

        /// <summary>
        /// 横向
        /// </summary>
        public float Sway { get; private set; }

        /// <summary>
        /// 垂直
        /// </summary>
        public float Heave { get; private set; }
        
        /// <summary>
        /// 转台角度
        /// </summary>
        public float TurntableAngle { get; private set; }

        /// <summary>
        /// 更新姿态
        /// </summary>
        public void SetPose(float roll, float pitch, float yaw, float surge, float sway, float heave, float turntableAngle = 0)
        {
            // The values are stored only when at least one of the seven changes by more than
            // 0.001. Example: Roll 1.0 with calls of 1.0005 and then 1.0010 stores nothing,
            // because each is compared with the stored 1.0. A call of 1.0015 is stored and raises
            // the flag.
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
                // Only the flag is set here; the transforms are rebuilt on the next render frame,
                // so frequent calls between frames cost one refresh.
                _needRefresh = true;
            }
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            // Before the first build the actuator slots are null, and RefreshPose would throw when
            // it reaches them, so the refresh waits until all four exist.
            if (_needRefresh && Array.TrueForAll(_actuators, a => a != null))
            {
                RefreshPose();
            }

            if (_isCameraAnimationRunning)
            {
                // Wall-clock time since the start, in milliseconds, is the sample point for all
                // nine animations on this frame.
                var diff = (DateTime.Now - _cameraAnimationStartTime).TotalMilliseconds;
                ViewPort3d.Camera.LookDirection = new Vector3D(_daArray[0].GetValue(diff), _daArray[1].GetValue(diff), _daArray[2].GetValue(diff));
                ViewPort3d.Camera.UpDirection = new Vector3D(_daArray[3].GetValue(diff), _daArray[4].GetValue(diff), _daArray[5].GetValue(diff));
                ViewPort3d.Camera.Position = new Point3D(_daArray[6].GetValue(diff), _daArray[7].GetValue(diff), _daArray[8].GetValue(diff));
                // After 700 ms the run stops, and the camera snaps to the exact target.
                if (diff > 700)
                {
                    _isCameraAnimationRunning = false;
                    ResetCamera();
                }
            }
        }

        /// <summary>
        /// 刷新姿态
        /// </summary>
        public void RefreshPose()
        {
            // The flag is cleared first, so a SetPose call made during this refresh still triggers
            // a refresh on the next frame.
            _needRefresh = false;
            var platformTransform3DGroup = new Transform3DGroup();
            var quaternionRotation3D = new QuaternionRotation3D(ThreeDMath.MakeQuaternion(Roll, Pitch, Yaw));
            // The rotation is centred at (0, 0, _midHeave), the frame height on the Z axis. A
            // Transform3DGroup applies its children in order, so the model rotates first and is
            // then lifted.
            platformTransform3DGroup.Children.Add(new RotateTransform3D(quaternionRotation3D, 0, 0, _midHeave));
            // Example: Heave 0 with stroke 200 lifts everything by 100.
            platformTransform3DGroup.Children.Add(new TranslateTransform3D(0, 0, Heave + _midStroke));
            
            _mainFrame.Transform = platformTransform3DGroup;

            // The frame and the shells share this one transform group. The pushrods get it here
            // only until the loop below gives each one its own group.
            for (var i = 0; i < _actuators.Length; i++)
            {
                _actuators[i].Shell.Transform = platformTransform3DGroup;
                _actuators[i].Pushrod.Transform = platformTransform3DGroup;
            }

            var platformRotationRadius = ThreeDMath.MakeQuaternionLikeWpf(Roll, Pitch, Yaw);
            var platformTranslation = new Vector3(0,0, Heave + _midStroke);
            for (var i = 0; i < _actuators.Length; i++)
            {
                // Both joint points are lifted by the same offset as the platform, then passed
                // with that translation and the rotation to ThreeDMath.RotatePoint. The results
                // feed the pushrod offset.
                var topActuator = ThreeDMath.RotatePoint(_actuators[i].TopVector + new Vector3(0,0, Heave + _midStroke), platformTranslation, platformRotationRadius);
                var bottomActuator = ThreeDMath.RotatePoint(_actuators[i].BottomVector + new Vector3(0,0, Heave + _midStroke), platformTranslation, platformRotationRadius);
                // A signed distance along the actuator line from the bottom point to where the
                // line crosses z = 0; see GetDistanceBC.
                var thirdSideLength = GetDistanceBC(topActuator, bottomActuator);
                
                // 抽象平台变换矩阵
                var transformGroup = platformTransform3DGroup.Clone();
                // Inserted first, the shift acts along the pushrod's own Z axis before the
                // rotation and lift, so the rod slides along its axis relative to its shell.
                transformGroup.Children.Insert(0, 
                    new TranslateTransform3D(0, 0, thirdSideLength)
                    );
                _actuators[i].Pushrod.Transform = transformGroup;
            }
        }
        
        /// <summary>
        /// 计算BC边
        /// </summary>
        private static float GetDistanceBC(Vector3 a, Vector3 b)
        {
            // When the bottom point already lies on z = 0 the offset is zero.
            if (b.Z == 0)
            {
                return 0;
            }

            // Similar triangles: -b.Z / (a.Z - b.Z) is the fraction of the segment from b towards
            // a needed to reach z = 0. Example: a.Z 900, b.Z 100 and a distance of 800 give -100 /
            // 800 * 800 = -100.
            var translation = -b.Z / (a.Z - b.Z) * Vector3.Distance(a, b);

            return translation;
        }
    }
}
