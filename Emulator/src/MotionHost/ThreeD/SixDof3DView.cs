/*
 * Builds and frames the 3D scene of a platform whose base and moving table are joined by
 * actuators. InitStructure stores the geometry in StructureData, updates the scale, and then
 * rebuilds the scene on the UI thread through InitModels. InitModels clears the shared group _ra,
 * fills it part by part with materials from a keyed dictionary that BuildMaterials produces, and
 * returns it as the content of _mainModelVisual3D. The camera code finds a pose that fits the
 * bounds of _ra into the viewport. It applies that pose at once, or when the view becomes loaded
 * and visible through the _fitCameraPending flag, or hands start and end values to nine scalar
 * animations that other code advances while _isCameraAnimationRunning is set.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using Serilog;
using System.Numerics;
using ValteNo.CommonModule;
using ModelVisual3D = System.Windows.Media.Media3D.ModelVisual3D;

namespace MotionHost.ThreeD;

public partial class SixDof3DView
{
    public void InitStructure(float baseLongSide, float baseShortSide, float motionLongSide, float motionShortSide, float actuatorShortest, float actuatorLongest, float[] hingesRad, float scaleReferenceLength)
    {
        // A non-positive reference length falls back to the shortest actuator length, so 0 with
        // actuatorShortest 300 gives 300.
        _scaleReferenceLength = scaleReferenceLength > 0 ? scaleReferenceLength : actuatorShortest;
        StructureData.Init(baseLongSide, baseShortSide, motionLongSide, motionShortSide, actuatorShortest,
            actuatorLongest, hingesRad);
        // This runs before the UI-thread block, so the rebuild below reads the scale fields after
        // this call has updated them.
        UpdateAdaptiveScale();

        // Invoke blocks the caller until the UI thread has run the rebuild, because the visuals
        // belong to that thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_originBall != null)
            {
                // The origin ball gets a uniform scale only when IsScaled accepts _baseTableScale;
                // otherwise its transform is cleared to null.
                _originBall.Transform = IsScaled(_baseTableScale) ? new ScaleTransform3D(_baseTableScale, _baseTableScale, _baseTableScale) : null;
            }
            // InitModels refills and returns the same _ra group each time, so existing references
            // to _ra stay valid.
            _mainModelVisual3D.Content = InitModels();
            // Re-applies the turntable visibility rule to the freshly built _ra children.
            HideOrShowTurntable();
        });

        // The flag is raised only after the synchronous rebuild has finished.
        _needRefresh = true;
    }

    /// <summary>
    /// Dependency-property wrapper; changes reach HideOrShowTurntable through
    /// IsTurntableVisiblePropertyChanged.
    /// </summary>
    public bool IsTurntableVisible
    {
        get => (bool)GetValue(IsTurntableVisibleProperty);
        set => SetValue(IsTurntableVisibleProperty, value);
    }

    private static void IsTurntableVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SixDof3DView view)
        {
            view.HideOrShowTurntable();
        }
    }

    /// <summary>
    /// The Contains checks make both branches idempotent: showing twice adds no duplicate entry,
    /// and hiding never removes a model that is absent.
    /// </summary>
    private void HideOrShowTurntable()
    {
        if (IsTurntableVisible)
        {
            if (!_ra.Children.Contains(_turntableModel)) _ra.Children.Add(_turntableModel);
            if (!_ra.Children.Contains(_turntablePointModel)) _ra.Children.Add(_turntablePointModel);
        }
        else
        {
            if (_ra.Children.Contains(_turntableModel)) _ra.Children.Remove(_turntableModel);
            if (_ra.Children.Contains(_turntablePointModel)) _ra.Children.Remove(_turntablePointModel);
        }
    }

    // +=============================================++
    // |              动画相关代码 Start              |
    // +=============================================++
    public void ResetCameraWithAnimation()
    {
        // The target is the fitted pose when one can be computed, else the configured default
        // pose. Indices 0–2 animate LookDirection, 3–5 UpDirection and 6–8 Position, each with a
        // cubic ease-out from the current value to the target.
        var target = GetResetCameraPose();
        var cam = ((ProjectionCamera)ViewPort3d.Camera);
        _daArray[0] = new DoubleAnimation(cam.LookDirection.X, target.LookDirection.X, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[1] = new DoubleAnimation(cam.LookDirection.Y, target.LookDirection.Y, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[2] = new DoubleAnimation(cam.LookDirection.Z, target.LookDirection.Z, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[3] = new DoubleAnimation(cam.UpDirection.X, target.UpDirection.X, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[4] = new DoubleAnimation(cam.UpDirection.Y, target.UpDirection.Y, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[5] = new DoubleAnimation(cam.UpDirection.Z, target.UpDirection.Z, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[6] = new DoubleAnimation(cam.Position.X, target.Position.X, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[7] = new DoubleAnimation(cam.Position.Y, target.Position.Y, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        _daArray[8] = new DoubleAnimation(cam.Position.Z, target.Position.Z, CameraAnimationMs) { Easing = t => DoubleAnimation.CubicEaseOut(t, 0, 1, 1) };
        // The start time and the running flag let the code that steps the animations compute
        // elapsed progress against CameraAnimationMs.
        _cameraAnimationStartTime = DateTime.Now;
        _isCameraAnimationRunning = true;
    }

    /// <summary>
    /// Jumps straight to the same target that the animated reset would reach.
    /// </summary>
    private void ResetCamera()
    {
        var pose = GetResetCameraPose();
        ApplyCameraPose(pose);
    }

    /// <summary>
    /// 将模型主结构框调整到视口可见区域内；视口尚未刷新布局时会等到可用后自动执行。
    /// </summary>
    public void FitCameraToModel()
    {
        // A call from another thread is re-posted at Loaded priority and returns, so the real work
        // always runs on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitCameraToModel));
            return;
        }

        // The flag stays set until a fit succeeds, so a fit requested before layout can still be
        // applied later by TryApplyPendingCameraFit.
        _fitCameraPending = true;
        TryApplyPendingCameraFit();
    }

    private void TryApplyPendingCameraFit()
    {
        // Returns without clearing the flag when the view is not loaded or not visible, which
        // keeps the request pending.
        if (!_fitCameraPending || !IsLoaded || !IsVisible)
        {
            return;
        }

        if (!TryGetFitCameraPose(out var pose))
        {
            return;
        }

        // Stops any running reset animation so that it cannot overwrite the fitted pose on its
        // next step.
        _fitCameraPending = false;
        _isCameraAnimationRunning = false;
        ApplyCameraPose(pose);
    }

    /// <summary>
    /// Falls back to the pose stored in the Position, LookDirection and UpDirection properties when
    /// fitting is impossible.
    /// </summary>
    private CameraPose GetResetCameraPose()
    {
        return TryGetFitCameraPose(out var pose)
            ? pose
            : new CameraPose(
                new Point3D(PositionX, PositionY, PositionZ),
                new Vector3D(LookDirectionX, LookDirectionY, LookDirectionZ),
                new Vector3D(UpDirectionX, UpDirectionY, UpDirectionZ));
    }

    private void ApplyCameraPose(in CameraPose pose)
    {
        ViewPort3d.Camera.LookDirection = pose.LookDirection;
        ViewPort3d.Camera.UpDirection = pose.UpDirection;
        ViewPort3d.Camera.Position = pose.Position;
    }

    /// <summary>
    /// Computes the smallest camera distance along the configured view direction at which every
    /// corner of the model box lies within CameraFitFillRatio of the half field of view.
    /// </summary>
    private bool TryGetFitCameraPose(out CameraPose pose)
    {
        pose = default;

        if (ViewPort3d.Camera is not PerspectiveCamera camera)
        {
            return false;
        }

        // The negated comparison also rejects NaN; a field of view of 180 degrees or more has no
        // finite tangent to fit against.
        if (!(camera.FieldOfView > 0) || camera.FieldOfView >= 180)
        {
            return false;
        }

        var viewportWidth = ViewPort3d.ActualWidth;
        var viewportHeight = ViewPort3d.ActualHeight;
        // ActualWidth and ActualHeight are zero until layout has run, which is the usual reason a
        // fit stays pending.
        if (viewportWidth <= 0 || viewportHeight <= 0)
        {
            return false;
        }

        if (!TryGetModelBounds(out var bounds))
        {
            return false;
        }

        var target = new Point3D(
            bounds.X + bounds.SizeX * 0.5,
            bounds.Y + bounds.SizeY * 0.5,
            bounds.Z + bounds.SizeZ * 0.5);

        // The direction comes from the configured properties, not from the live camera, so a fit
        // keeps the default viewing angle whatever the user has rotated to.
        var forward = new Vector3D(LookDirectionX, LookDirectionY, LookDirectionZ);
        var upHint = new Vector3D(UpDirectionX, UpDirectionY, UpDirectionZ);
        if (forward.LengthSquared < 1e-12 || upHint.LengthSquared < 1e-12)
        {
            return false;
        }

        forward.Normalize();
        upHint.Normalize();

        // The cross product is zero when forward and the up hint are parallel, leaving no usable
        // right axis; up is then rebuilt exactly perpendicular to forward and right.
        var right = Vector3D.CrossProduct(forward, upHint);
        if (right.LengthSquared < 1e-12)
        {
            return false;
        }
        right.Normalize();

        var up = Vector3D.CrossProduct(right, forward);
        up.Normalize();

        // FieldOfView is taken as the horizontal angle in degrees, and FOV·π/360 is its half in
        // radians. A 60° view gives tan ≈ 0.577, and an 800×600 viewport gives a vertical tangent
        // of 0.577·600/800 ≈ 0.433.
        var halfHorizontalFov = camera.FieldOfView * Math.PI / 360.0;
        var tanHalfHorizontalFov = Math.Tan(halfHorizontalFov);
        var tanHalfVerticalFov = tanHalfHorizontalFov * viewportHeight / viewportWidth;
        if (!(tanHalfHorizontalFov > 0) || !(tanHalfVerticalFov > 0))
        {
            return false;
        }

        var distance = 0.0;
        // The bits of i pick the corner: bit 0 selects max X, bit 1 max Y and bit 2 max Z, so i =
        // 5 is (max X, min Y, max Z).
        for (var i = 0; i < 8; i++)
        {
            var corner = new Point3D(
                bounds.X + ((i & 1) == 0 ? 0 : bounds.SizeX),
                bounds.Y + ((i & 2) == 0 ? 0 : bounds.SizeY),
                bounds.Z + ((i & 4) == 0 ? 0 : bounds.SizeZ));
            var offset = corner - target;

            // Depth is positive for corners beyond the centre and negative for corners nearer the
            // camera, and a nearer corner needs more distance.
            var depth = Vector3D.DotProduct(offset, forward);
            var horizontal = Math.Abs(Vector3D.DotProduct(offset, right));
            var vertical = Math.Abs(Vector3D.DotProduct(offset, up));

            // From h / (distance + depth) ≤ ratio·tan comes distance ≥ h / (ratio·tan) − depth.
            // With h = 100, ratio 0.8, tan 0.577 and depth −50 this gives about 216.6 + 50 =
            // 266.6.
            distance = Math.Max(distance, horizontal / (CameraFitFillRatio * tanHalfHorizontalFov) - depth);
            distance = Math.Max(distance, vertical / (CameraFitFillRatio * tanHalfVerticalFov) - depth);
        }

        // The 1.0 floor keeps the camera from sitting on the target when the box is tiny, and the
        // finite check rejects overflow.
        distance = Math.Max(distance, 1.0);
        if (!double.IsFinite(distance))
        {
            return false;
        }

        // LookDirection has length distance, so Position + LookDirection lands exactly on the box
        // centre.
        pose = new CameraPose(
            target - forward * distance,
            forward * distance,
            up);
        return true;
    }

    private bool TryGetModelBounds(out Rect3D bounds)
    {
        // _ra.Bounds is in the coordinates of the group, before _mainModelVisual3D applies its
        // transform.
        bounds = _ra.Bounds;
        if (!IsUsableBounds(bounds))
        {
            return false;
        }

        var modelTransform = _mainModelVisual3D.Transform;
        if (modelTransform != null && !modelTransform.Value.IsIdentity)
        {
            // Maps the box through the main visual's transform, such as the Z shift set in
            // InitModels, so the fit aims at where the model is drawn.
            bounds = modelTransform.TransformBounds(bounds);
        }

        return IsUsableBounds(bounds);
    }

    private static bool IsUsableBounds(Rect3D bounds)
    {
        // Rect3D.Empty has negative sizes, and NaN or infinite coordinates would poison the
        // distance math, so both are rejected.
        return !bounds.IsEmpty
            && bounds.SizeX >= 0
            && bounds.SizeY >= 0
            && bounds.SizeZ >= 0
            && double.IsFinite(bounds.X)
            && double.IsFinite(bounds.Y)
            && double.IsFinite(bounds.Z)
            && double.IsFinite(bounds.SizeX)
            && double.IsFinite(bounds.SizeY)
            && double.IsFinite(bounds.SizeZ);
    }

    /// <summary>
    /// 允许外部注入额外的 3D 元素（必须创建新的实例，不可重用已有实例）。
    /// </summary>
    public Action<Model3DGroup>? InitExtModels { get; set; }
    /// <summary>
    /// 初始化模型
    /// </summary>
    private Model3DGroup InitModels()
    {
        try
        {
            // Both containers are cleared and the cached helper visuals are set to null, so later
            // updates do not touch visuals from an earlier build.
            _ra.Children.Clear();
            _mainModelVisual3D.Children.Clear();

            _referenceMotorVisual = null;
            _legLengthRulerVisual = null;
            _legLengthLabel = null;
            _motorDiameterLabel = null;

            var materialDic = MaterialsCache.Value;

            // Actuators are built before the reference motor because InitReferenceMotor reads
            // _actuators[0].
            InitActuators(materialDic);
            InitReferenceMotor(materialDic);
            InitLegLengthRuler();
            InitBase(materialDic);
            InitTopTable(materialDic);
            InitAnnularTables(materialDic);
            InitHexTables(materialDic);
            InitTurntable(materialDic);

            // 初始化 坐标轴
            _ra.Children.Add(InitAxisGroup());


            // 合并 MeshGeometry3D 并修复共面 vertex normal
            foreach (var model in _ra.Children.OfType<Model3DGroup>())
            {
                // Only the direct Model3DGroup children of _ra are passed to MergeSiblingMeshes.
                MeshBuilderHelper.MergeSiblingMeshes(model);
            }

            // External models are added after the merge, so they are not merged here, but they do
            // receive the texture coordinates assigned next.
            InitExtModels?.Invoke(_ra);

            AssignGradientTextureCoordinates(_ra);

            // The whole model is shifted down by _modelZShift when IsScaled accepts it; otherwise
            // the transform is removed.
            _mainModelVisual3D.Transform = IsScaled(_modelZShift) ? new TranslateTransform3D(0.0, 0.0, -_modelZShift) : null;
            // Applies the current pose to the freshly built parts.
            RefreshPose();
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine(ex);
            // Writes the exception to the console and rethrows it, so the caller's
            // Dispatcher.Invoke still fails.
            throw;
        }

        return _ra;
    }

    private void InitReferenceMotor(Dictionary<string, Material> materialDic)
    {
        // Nothing is built when the option is off or when the first actuator does not exist.
        if (!ShowReferenceMotor || _actuators[0] == null)
        {
            return;
        }

        var globeCrateUpperArmTop = new Vector2(125.00037f, -995.92944f);
        // The offset is hinge 3's base coordinates from StructureData minus the fixed point above.
        var baseHingeOffset = new Vector2(StructureData.XSI[3], StructureData.YSI[3]) - globeCrateUpperArmTop;

        var referenceMotorModel = InitMotor(materialDic, baseHingeOffset, 0f, false, Vector2.Zero);
        if (referenceMotorModel == null)
        {
            return;
        }
        var referenceMotorMaterial = MaterialHelper.CreateMaterial(new SolidColorBrush(Color.FromRgb(0, 220, 120)), 0.4d, 20d, 255, true);
        // Reuses the motor geometry with the green material on both faces, so the shape stays
        // visible from inside as well.
        var translucentMotor = new GeometryModel3D
        {
            Geometry = referenceMotorModel.Geometry,
            Material = referenceMotorMaterial,
            BackMaterial = referenceMotorMaterial
        };

        var lowerHinge = _actuators[0].LowerHinge;
        var radialDirection = new Vector3(lowerHinge.X, lowerHinge.Y, 0.0f);
        // Pushes the copy radially outward through the first actuator's lower hinge. A hinge at
        // (3, 4) gives (0.6, 0.8)·distance, and a hinge on the Z axis falls back to the +X
        // direction.
        _referenceMotorOffset = radialDirection.Length() > 1e-6f
            ? Vector3.Normalize(radialDirection) * ReferenceMotorOffsetDistance
            : new Vector3(ReferenceMotorOffsetDistance, 0.0f, 0.0f);

        _referenceMotorVisual = new ModelVisual3D
        {
            Content = translucentMotor
        };
        // The visual is added to _mainModelVisual3D rather than _ra, so it is left out of the
        // merge and of the bounds used for camera fitting.
        _mainModelVisual3D.Children.Add(_referenceMotorVisual);
    }

    private void InitLegLengthRuler()
    {
        if (!ShowLegLengthRuler)
        {
            return;
        }

        // These line materials are stored in fields for the code that draws the ruler lines.
        _legLengthLineMaterial = MaterialHelper.CreateMaterial(new SolidColorBrush(Colors.OrangeRed), 0.2d, 10d, 255, true);
        _motorDiameterLineMaterial = MaterialHelper.CreateMaterial(new SolidColorBrush(Colors.Magenta), 0.2d, 10d, 255, true);

        _legLengthLabel = new BillboardTextVisual3D
        {
            Text = "腿长",
            Foreground = Brushes.OrangeRed,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent
        };
        _motorDiameterLabel = new BillboardTextVisual3D
        {
            Text = "40mm",
            Foreground = Brushes.Magenta,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent
        };

        _legLengthRulerVisual = new ModelVisual3D();
        _legLengthRulerVisual.Children.Add(_legLengthLabel);
        _legLengthRulerVisual.Children.Add(_motorDiameterLabel);
        // The labels share one parent visual under the main visual, outside _ra, like the
        // reference motor.
        _mainModelVisual3D.Children.Add(_legLengthRulerVisual);
    }

    /// <summary>
    /// Builds one dictionary that maps part names to materials. Every material is frozen so that it
    /// is immutable and can be shared, and several keys point at the same instance. Most entries
    /// stack emissive and diffuse layers with one gradient brush, plus a specular layer.
    /// </summary>
    private static Dictionary<string, Material> BuildMaterials()
    {
        var materialDic = new Dictionary<string, Material>();

        // 轴材质（深灰色，金属反光）
        var shaftColor = Color.FromRgb(68, 68, 68);
        var shaftDiffuseBrush = new SolidColorBrush(shaftColor);
        var shaftMaterial = new MaterialGroup();
        var shaftGradientBrush = CreateGlobalGradientBrush(shaftColor);
        shaftMaterial.Children.Add(new EmissiveMaterial(shaftGradientBrush));
        shaftMaterial.Children.Add(new DiffuseMaterial(shaftGradientBrush));
        shaftMaterial.Children.Add(new SpecularMaterial(shaftDiffuseBrush, 100));
        shaftMaterial.Freeze();
        // Both hinge shafts share one frozen instance.
        materialDic.Add("LowerHingeShaft", shaftMaterial);
        materialDic.Add("UpperHingeShaft", shaftMaterial);

        // 叉形件材质（灰色，半金属反光）
        var forkColor = Color.FromRgb(68, 68, 68);
        var forkDiffuseBrush = new SolidColorBrush(forkColor);
        var forkMaterial = new MaterialGroup();
        var forkGradientBrush = CreateGlobalGradientBrush(forkColor);
        forkMaterial.Children.Add(new EmissiveMaterial(forkGradientBrush));
        forkMaterial.Children.Add(new DiffuseMaterial(forkGradientBrush));
        forkMaterial.Children.Add(new SpecularMaterial(forkDiffuseBrush, 60));
        forkMaterial.Freeze();

        // 合页底座材质（灰色，半金属反光）—— 复用 UpperHingeFork 的材质样式
        materialDic.Add("UpperHingeFork", forkMaterial);
        materialDic.Add("UpperHingeBase", forkMaterial);
        // Three part keys share the same fork material.
        materialDic.Add("LowerHingeBase", forkMaterial);

        // 电机材质
        var motorColor = Color.FromRgb(68, 68, 68);
        var motorBrush = new SolidColorBrush(motorColor);
        var motorMaterial = new MaterialGroup();
        var motorGradientBrush = CreateGlobalGradientBrush(motorColor);
        motorMaterial.Children.Add(new EmissiveMaterial(motorGradientBrush));
        motorMaterial.Children.Add(new DiffuseMaterial(motorGradientBrush));
        motorMaterial.Children.Add(new SpecularMaterial(motorBrush, 100));
        motorMaterial.Freeze();
        materialDic.Add("Motor", motorMaterial);

        // 作动器底座材质（深灰色，金属材质）
        var ActuatorBaseColor = Color.FromRgb(40, 40, 40);
        var ActuatorBaseBrush = new SolidColorBrush(ActuatorBaseColor);
        var ActuatorBaseMaterial = new MaterialGroup();
        var ActuatorBaseGradientBrush = CreateGlobalGradientBrush(ActuatorBaseColor);
        ActuatorBaseMaterial.Children.Add(new EmissiveMaterial(ActuatorBaseGradientBrush));
        ActuatorBaseMaterial.Children.Add(new DiffuseMaterial(ActuatorBaseGradientBrush));
        ActuatorBaseMaterial.Children.Add(new SpecularMaterial(ActuatorBaseBrush, 100));
        ActuatorBaseMaterial.Freeze();
        materialDic.Add("ActuatorBase", ActuatorBaseMaterial);

        // 密封盖材质（浅灰色，金属反光）
        var sealingCoverColor = Color.FromRgb(181, 181, 181);
        var sealingCoverBrush = new SolidColorBrush(sealingCoverColor);
        var sealingCoverMaterial = new MaterialGroup();
        var sealingCoverGradientBrush = CreateGlobalGradientBrush(sealingCoverColor);
        sealingCoverMaterial.Children.Add(new EmissiveMaterial(sealingCoverGradientBrush));
        sealingCoverMaterial.Children.Add(new DiffuseMaterial(sealingCoverGradientBrush));
        sealingCoverMaterial.Children.Add(new SpecularMaterial(sealingCoverBrush, 100));
        sealingCoverMaterial.Freeze();
        materialDic.Add("SealingCover", sealingCoverMaterial);

        // 减速器材质（各个面不同灰度，全局一致）
        var gearboxColor = Color.FromRgb(0x98, 0x97, 0x8E);
        var gearboxDiffuseBrush = new SolidColorBrush(gearboxColor);
        var gearboxMaterial = new MaterialGroup();
        // The face-lighting brush is used for emissive and diffuse, and the material is also added
        // to FaceAtlasMaterials along with the table-face material.
        var gearboxFaceBrush = CreateFaceLightingBrush(gearboxColor, 512, 256, 0.05f);
        gearboxMaterial.Children.Add(new EmissiveMaterial(gearboxFaceBrush));
        gearboxMaterial.Children.Add(new DiffuseMaterial(gearboxFaceBrush));
        gearboxMaterial.Children.Add(new SpecularMaterial(gearboxDiffuseBrush, 100));
        gearboxMaterial.Freeze();
        FaceAtlasMaterials.Add(gearboxMaterial);
        materialDic.Add("Gearbox", gearboxMaterial);

        // 叉形件2材质（灰色，金属反光）
        var fork2Color = Color.FromRgb(68, 68, 68);
        var fork2DiffuseBrush = new SolidColorBrush(fork2Color);
        var fork2Material = new MaterialGroup();
        var fork2GradientBrush = CreateGlobalGradientBrush(fork2Color);
        fork2Material.Children.Add(new EmissiveMaterial(fork2GradientBrush));
        fork2Material.Children.Add(new DiffuseMaterial(fork2GradientBrush));
        fork2Material.Children.Add(new SpecularMaterial(fork2DiffuseBrush, 100));
        fork2Material.Freeze();
        materialDic.Add("Fork", fork2Material);

        // The pushrod has no emissive layer and two white specular layers of different power.
        var pushrodMaterial = new MaterialGroup();
        pushrodMaterial.Children.Add(new DiffuseMaterial(CreateGlobalGradientBrush(Color.FromRgb(0xC6, 0xCA, 0xCE))));
        pushrodMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 80));
        pushrodMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 40));
        pushrodMaterial.Freeze();
        materialDic.Add("Pushrod", pushrodMaterial);
        var ActuatorShellMaterial = new MaterialGroup();
        var ActuatorShellGradientBrush = CreateGlobalGradientBrush(Color.FromRgb(58, 148, 202));
        ActuatorShellMaterial.Children.Add(new EmissiveMaterial(ActuatorShellGradientBrush));
        ActuatorShellMaterial.Children.Add(new DiffuseMaterial(ActuatorShellGradientBrush));
        ActuatorShellMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)), 20));
        ActuatorShellMaterial.Freeze();
        materialDic.Add("ActuatorShell", ActuatorShellMaterial);
        // A plain solid diffuse material stored under the key "IndianRed".
        var globalGradientMaterial = new DiffuseMaterial(Brushes.IndianRed);
        globalGradientMaterial.Freeze();
        materialDic.Add("IndianRed", globalGradientMaterial);

        // 平台盘面材质（各个面不同灰度，全局一致）
        var tableFaceBrush = CreateFaceLightingBrush(TableBaseColor, 1024, 512, 0.12f);
        var tableFaceMaterial = new MaterialGroup();
        tableFaceMaterial.Children.Add(new EmissiveMaterial(tableFaceBrush));
        tableFaceMaterial.Children.Add(new DiffuseMaterial(tableFaceBrush));
        tableFaceMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(TableBaseColor), 60));
        tableFaceMaterial.Freeze();
        FaceAtlasMaterials.Add(tableFaceMaterial);
        materialDic.Add("TableFace", tableFaceMaterial);

        // 平台材质（灰色，半金属反光）
        var tableMaterial = new MaterialGroup();
        var tableGradientBrush = CreateGlobalGradientBrush(TableBaseColor);
        tableMaterial.Children.Add(new EmissiveMaterial(tableGradientBrush));
        tableMaterial.Children.Add(new DiffuseMaterial(tableGradientBrush));
        tableMaterial.Children.Add(new SpecularMaterial(new SolidColorBrush(TableBaseColor), 60));
        tableMaterial.Freeze();
        // The base table, top table and turntable share one gradient material, while "TableFace"
        // uses the face-lighting brush built from the same base color.
        materialDic.Add("BaseTable", tableMaterial);
        materialDic.Add("TopTable", tableMaterial);
        materialDic.Add("Turntable", tableMaterial);

        // 平台连接板材质（灰色，半金属反光）
        var tablePlateColor = Color.FromRgb(96, 110, 118);
        var tablePlateDiffuseBrush = new SolidColorBrush(tablePlateColor);
        var tablePlateMaterial = new MaterialGroup();
        var tablePlateGradientBrush = CreateGlobalGradientBrush(tablePlateColor);
        tablePlateMaterial.Children.Add(new EmissiveMaterial(tablePlateGradientBrush));
        tablePlateMaterial.Children.Add(new DiffuseMaterial(tablePlateGradientBrush));
        tablePlateMaterial.Children.Add(new SpecularMaterial(tablePlateDiffuseBrush, 100));
        tablePlateMaterial.Freeze();
        materialDic.Add("TablePlate", tablePlateMaterial);

        // 铰接销轴材质（金属反光，跟随梯度高光配色）
        var jointPinColor = Color.FromRgb(68, 68, 68);
        var jointPinDiffuseBrush = new SolidColorBrush(jointPinColor);
        var jointPinMaterial = new MaterialGroup();
        var jointPinGradientBrush = CreateGlobalGradientBrush(jointPinColor);
        jointPinMaterial.Children.Add(new EmissiveMaterial(jointPinGradientBrush));
        jointPinMaterial.Children.Add(new DiffuseMaterial(jointPinGradientBrush));
        jointPinMaterial.Children.Add(new SpecularMaterial(jointPinDiffuseBrush, 80));
        jointPinMaterial.Freeze();
        materialDic.Add("JointPin", jointPinMaterial);

        // 铰接孔洞材质（深色）
        var jointHoleBrush = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(16, 16, 18)));
        jointHoleBrush.Freeze();
        materialDic.Add("JointHole", jointHoleBrush);

        return materialDic;
    }
}
