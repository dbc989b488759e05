/*
 * Builds a WPF HelixToolkit 3D view of a six-leg motion platform. The constructor sets up the
 * viewport, a red origin sphere and the main visual, and ties the per-frame render handler to the
 * control's Loaded and Unloaded events. UpdateAdaptiveScale turns StructureData, AdaptiveModel and
 * the manual overrides into the part, table and leg scales, the base Z shift, the top table height
 * and the heave range. The annular and hexagon table builders read those scale fields and the
 * hinge points of the six actuators, so both the scales and _actuators must be ready before the
 * builders run. Each table they build is added to _ra and also kept in its own field. ScalePart,
 * WrapScaled and ScaleTable attach scale transforms about a pivot and keep any transform a model
 * already has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using HelixToolkit.Wpf;
using MotionHost.Controls;
using MotionHost.Core.kinematic;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Rectangle = System.Windows.Shapes.Rectangle;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using ValteNo.CommonModule;
using KEY = System.Windows.Input.Key;

namespace MotionHost.ThreeD
{
    public partial class SixDof3DView : System.Windows.Controls.UserControl
    {
        public const float DegToRad = MathF.PI / 180f;
        public const float RadToDeg = 180f / MathF.PI;

        internal SixDof3DView ThisSixDof3DView;
        internal HelixViewport3D ViewPort3d;

        /// <summary>
        /// Reads and writes through GetValue/SetValue, so the value lives in the WPF dependency
        /// property system rather than in a field.
        /// </summary>
        public bool ShowFrameRate
        {
            get => (bool)GetValue(ShowFrameRateProperty);
            set => SetValue(ShowFrameRateProperty, value);
        }

        // Table form (annular ring vs hexagon plate).
        public TableFormMode TableForm { get; set; }
        /// <summary>
        /// When true, the annular tables are built even if TableForm selects another form;
        /// ShowHexTables does the same for the hexagon tables.
        /// </summary>
        public bool ShowAnnularTables { get; set; }
        public bool ShowHexTables { get; set; }

        public JointBaseType JointBase { get; set; }

        /// <summary>
        /// True when either extra table form is requested in addition to the one TableForm selects.
        /// </summary>
        private bool KeepAllTableForms => ShowAnnularTables || ShowHexTables;

        /// <summary>
        /// Set only by UpdateAdaptiveScale: the structure's minimum and maximum heights measured
        /// from the neutral height plus the scaled table face offset.
        /// </summary>
        public float HeaveRangeMin { get; private set; }
        public float HeaveRangeMax { get; private set; }

        // ---------------------------------------------------------------------
        // Joint (ball pin) model constants.
        // ---------------------------------------------------------------------

        public const float ReferenceActuatorShortest = 1000f;        // mm
        public const float ReferenceMotorFlange = 160f;              // mm
        /// <summary>
        /// Half the reference flange, so 80 mm.
        /// </summary>
        private const float ReferenceMotorRadius = ReferenceMotorFlange / 2f;

        // Model-space heights of the two hinge planes.
        private const float UpperHingeModelZ = -114.50013f;
        /// <summary>
        /// The lower hinge plane is the pivot about which UpdateAdaptiveScale scales the base table
        /// top when it computes the model Z shift.
        /// </summary>
        private const float LowerHingeModelZ = 82.0005f;

        // Upper round table: radial offsets of the inner and outer mounting
        // seats from the hinge circle.
        private const float UpperSeatInnerOffset = -225f;
        /// <summary>
        /// Both seat offsets are multiplied by the leg scale and added to the farthest hinge radius
        /// when the upper annular ring is sized.
        /// </summary>
        private const float UpperSeatOuterOffset = -80f;

        // Lower table seat: radial overhang and ear half width.
        private const float LowerSeatOuterOffset = 204f;
        /// <summary>
        /// BuildHexagon offsets each lower seat-ear corner by the overhang radially and by this
        /// half width sideways, both scaled by the leg scale.
        /// </summary>
        private const float LowerSeatHalfWidth = 82f;

        // Outer bounding heights.
        private const float ShellBottomModelZ = 243.3988f;
        /// <summary>
        /// UpdateAdaptiveScale and both table builders place the base table top at this height
        /// times the part scale.
        /// </summary>
        private const float BaseTableTopModelZ = 15f;  // lower platform top face
        private const float BaseTableBottomModelZ = -80f; // lower platform bottom face
        private const float UpperPlateFaceModelZ = -47.5f; // upper plate bolt face
        private const float LowerPlateFaceModelZ = 15f;    // lower plate compression face

        // Ball radius of the ball-neck socket (neck outer radius).
        private const float JointBallRadius = JointNeckRadius;   // 22 mm
        // Pin radius at the socket eye (stem outer radius).
        private const float JointPinRadius = 8f;                 // mm
        /// <summary>
        /// With the default leg scale of 1 these joint sizes are used as written; _legScale follows
        /// the motor flange.
        /// </summary>
        private const float JointPinLength = 95f;                // mm
        private const float JointNeckRadius = 22f;               // mm
        private const float JointFlangeInner = 22f;              // mm
        private const float JointFlangeThickness = 12f;          // mm
        // Outer-bolt flange: Ø130 over a Ø96 bolt circle (base joint).
        private const float LowerJointFlangeOuter = 96f / 2f + 17f;
        // Inner-bolt flange: Ø90 over a Ø66 bolt circle (motion-platform joint).
        private const float UpperJointFlangeOuter = 66f / 2f + 12f;
        /// <summary>
        /// Bolt circle radii of 48 mm and 33 mm, so the flange outer radii above come to 65 mm
        /// (Ø130) and 45 mm (Ø90).
        /// </summary>
        private const float LowerJointBoltCircle = 96f / 2f;
        private const float UpperJointBoltCircle = 66f / 2f;
        private const float JointBoltHoleRadius = 5f;
        private const int JointBoltCount = 6;

        /// <summary>
        /// Set by UpdateAdaptiveScale from the neutral height, the two hinge planes and the scaled
        /// table face offset.
        /// </summary>
        private float _topTableZ;
        /// <summary>
        /// Z offset added to the lower tables so the scaled base lines up with the leg-scaled hinge
        /// geometry; it is zero unless parts and lengths both adapt.
        /// </summary>
        private float _modelZShift;
        /// <summary>
        /// A value above zero is a manual override, clamped to 0.01..3 by PickScale; zero or a
        /// negative value falls back to the matching Auto value.
        /// </summary>
        public float ModelScale { get; set; }
        public float TopTableScale { get; set; }
        public float BaseTableScale { get; set; }
        /// <summary>
        /// A value above zero sets the leg scale to MotorFlange / 160, clamped to 0.01..3;
        /// otherwise the leg scale stays at 1.
        /// </summary>
        public float MotorFlange { get; set; }
        /// <summary>
        /// Fixed at six entries, one per actuator.
        /// </summary>
        public float[] CurrentLegLengths { get; } = new float[6];
        public float AutoModelScale { get; private set; } = 1f;
        public float AutoTopTableScale { get; private set; } = 1f;
        public float AutoBaseTableScale { get; private set; } = 1f;
        /// <summary>
        /// The underscore fields hold the scales actually in use; UpdateAdaptiveScale rewrites all
        /// of them on every call.
        /// </summary>
        private float _modelScale = 1f;
        private float _lengthScale = 1f;
        private float _topTableScale = 1f;
        private float _baseTableScale = 1f;
        /// <summary>
        /// Divided by the 1000 mm reference to give the neutral actuator ratio, so with the initial
        /// value that ratio is 1.
        /// </summary>
        private float _scaleReferenceLength = ReferenceActuatorShortest;
        private float _legScale = 1f;


        /// <summary>
        /// Range for manual scale overrides and the leg scale; the minimum is also the hole-ratio
        /// threshold below which the upper hexagon plate is solid.
        /// </summary>
        private const float ScaleOverrideMin = 0.01f;
        private const float ScaleOverrideMax = 3f;

        public float EffectivePartScale => _modelScale;
        public float EffectiveTopTableScale => _topTableScale;
        public float EffectiveBaseTableScale => _baseTableScale;
        public float EffectiveLegScale => _legScale;
        public StructureData StructureData { get; } = new();
        public AdaptiveModelMode AdaptiveModel { get; set; } = AdaptiveModelMode.LengthsAndParts;

        private readonly DoubleAnimation[] _daArray = new DoubleAnimation[9];
        /// <summary>
        /// Group that receives every generated table model.
        /// </summary>
        private readonly Model3DGroup _ra = new Model3DGroup();
        /// <summary>
        /// Six actuators whose UpperHinge and LowerHinge points shape the tables; the table
        /// builders read every entry.
        /// </summary>
        private readonly Actuator[] _actuators = new Actuator[6];
        /// <summary>
        /// Added to the viewport in the constructor.
        /// </summary>
        private readonly ModelVisual3D _mainModelVisual3D = new ModelVisual3D();
        private bool _isCameraAnimationRunning;
        private DateTime _cameraAnimationStartTime;
        private const double LookDirectionX = 3572.16;
        private const double LookDirectionY = 3389.85;
        private const double LookDirectionZ = -2783.37;
        private const double UpDirectionX = 0.36;
        private const double UpDirectionY = 0.34;
        private const double UpDirectionZ = 0.87;
        private const double PositionX = -5911.5;
        private const double PositionY = -5700.07;
        private const double PositionZ = 5100.25;

        private bool _fitCameraPending;
        private const double CameraFitFillRatio = 0.8;
        private const double CameraFitMinDistance = 1;
        private const double CameraAnimationMs = 700;

        // Reference motor rendering state.
        private ModelVisual3D? _referenceMotorVisual;
        private Vector3 _referenceMotorOffset;          // world-space offset
        private const float ReferenceMotorOffsetDistance = 400f; // fixed distance (mm)

        private Model3D? _turntableModel = new Model3DGroup();
        private Model3D? _turntablePointModel = new Model3DGroup();
        private Model3D? _topTableModel = new Model3DGroup();

        // Annular ring tables built from the selected hinge coordinates.
        public float UpperAnnularOuterRatio { get; set; } = 1.80f;
        /// <summary>
        /// Reset to an empty group on every build, so a table form that is skipped holds no stale
        /// model.
        /// </summary>
        private Model3D? _topAnnularModel = new Model3DGroup();
        private Model3D? _baseAnnularModel = new Model3DGroup();

        // Hexagon plate tables fitted around the selected hinge coordinates.
        public float UpperHexLongRatio { get; set; } = 1.40f;
        public float UpperHexShortRatio { get; set; } = 1.10f;
        /// <summary>
        /// Clamped to 0.1..0.9 when used, so the default of 1.40 acts as 0.9.
        /// </summary>
        public float UpperAnnularInnerRatio { get; set; } = 1.40f;

        // Hole of the upper hexagon ring, as a ratio of the outer hexagon's
        // smallest apothem; near zero gives a solid plate.
        public float UpperHexHoleRatio { get; set; } = 0.35f;
        // Length of each hole corner blend, as a ratio of the hole radius.
        // Zero keeps sharp corners; larger values round the hexagon.
        public float UpperHexHoleCornerRatio { get; set; } = 0.35f;
        private Model3D? _topHexModel = new Model3DGroup();

        public float LowerHexLongRatio { get; set; } = 1.10f;
        public float LowerHexShortRatio { get; set; } = 1.10f;
        private Model3D? _baseHexModel = new Model3DGroup();

        /// <summary>
        /// Clamped to 0.02..3; the hexagon tables use these thickness ratios too.
        /// </summary>
        public float UpperAnnularThicknessRatio { get; set; } = 0.8f;
        public float LowerAnnularOuterRatio { get; set; } = 1.35f;
        public float LowerAnnularInnerRatio { get; set; } = 0.75f;

        public float LowerAnnularThicknessRatio { get; set; } = 0.8f;

        private BillboardTextVisual3D _labelX = new BillboardTextVisual3D();
        private BillboardTextVisual3D _labelY = new BillboardTextVisual3D();
        private BillboardTextVisual3D _labelZ = new BillboardTextVisual3D();
        private readonly FrameRateGate _poseRefreshGate = new(PoseRefreshRate);

        public bool ShowReferenceMotor { get; set; }

        // Leg-length ruler (toggled by ShowLegLengthRuler).
        private ModelVisual3D? _legLengthRulerVisual;
        private BillboardTextVisual3D? _legLengthLabel;
        private BillboardTextVisual3D? _motorDiameterLabel;
        private Material? _legLengthLineMaterial;
        private Material? _motorDiameterLineMaterial;
        private Vector3[]? _lastLegLowers;
        private Vector3[]? _lastLegUppers;
        private Vector3 _lastMotorCenter;
        private Vector3 _lastMotorAxis;
        private Vector3 _lastRulerCameraDir;

        /// <summary>
        /// Red sphere of radius 25 at the world origin, built in the constructor.
        /// </summary>
        private readonly GeometryModel3D _originBall;

        private const float GlobalGradientScaleMm = 4000f;
        /// <summary>
        /// Multiplied by the leg scale and added to the upper hinge plane to give the face height
        /// of both upper table forms.
        /// </summary>
        private const float UpperTableFaceDistance = 59.5f;
        /// <summary>
        /// Table thickness is this value times the leg scale times the clamped thickness ratio,
        /// e.g. 70 × 1 × 0.8 = 56 mm.
        /// </summary>
        private const float TableThicknessReference = 70f;

        private bool _needRefresh;
        public bool ShowLegLengthRuler { get; set; }

        /// <summary>
        /// Builds the content, adds the origin sphere and main visual, sets the mouse gestures and
        /// the camera, then hooks the lifetime and resize events.
        /// </summary>
        public SixDof3DView()
        {
            InitializeComponent();

            var builder = new MeshBuilder(true, true, false);
            var center = new Point3D(0, 0, 0);
            builder.AddSphere(center, 25.0);
            var mesh = builder.ToMesh();
            var sphereGeometry = new GeometryModel3D(mesh, HelixToolkit.Wpf.Materials.Red);
            _originBall = sphereGeometry;
            var sphereVisual = new ModelVisual3D { Content = sphereGeometry };

            ViewPort3d.FixedRotationPointEnabled = true;
            // Right-click drag rotates and left-click drag pans; with a fixed rotation point
            // enabled, rotation is about a set point.
            ViewPort3d.RotateGesture = new MouseGesture(MouseAction.RightClick);
            ViewPort3d.PanGesture = new MouseGesture(MouseAction.LeftClick);
            ViewPort3d.Children.Add(sphereVisual);
            ViewPort3d.Children.Add(_mainModelVisual3D);
            // The camera is set before any event handler can request a fit.
            ResetCamera();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // A pending camera fit is retried each time the viewport size or the control's
            // visibility changes.
            ViewPort3d.SizeChanged += (_, _) => TryApplyPendingCameraFit();
            IsVisibleChanged += (_, _) => TryApplyPendingCameraFit();
        }

        /// <summary>
        /// Creates the viewport in code, makes it the control's content and fills the two named
        /// fields the rest of the class uses.
        /// </summary>
        private void InitializeComponent()
        {
            Name = "ThisSixDof3DView";
            ThisSixDof3DView = this;
            ViewPort3d = new HelixViewport3D { Name = "ViewPort3d" };
            Content = ViewPort3d;
        }

        /// <summary>
        /// Subscribes to the per-frame render event only while the control is loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering += CompositionTarget_Rendering;
            TryApplyPendingCameraFit();
        }

        /// <summary>
        /// CompositionTarget.Rendering is a static event, so the handler must be removed here or
        /// the static event keeps referencing the control.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
        }

        /// <summary>
        /// Manual 5 gives 3, manual 0.5 gives 0.5, and manual 0 returns the auto value unchanged.
        /// </summary>
        private static float PickScale(float manual, float auto)
            => manual > 0f ? Math.Clamp(manual, ScaleOverrideMin, ScaleOverrideMax) : auto;

        /// <summary>
        /// Treats scales within 1e-6 of 1 as unscaled, so no transform is added for them.
        /// </summary>
        private static bool IsScaled(float scale) => MathF.Abs(scale - 1f) > 1e-6f;

        // Hinge circle radius from the long and short sides of the hinge hexagon.
        private static float HingeCircleRadius(float longSide, float shortSide)
            => shortSide / 2f / MathF.Sin(MathF.Atan(MathF.Sqrt(3f) / 2f / (longSide / shortSide + 0.5f)));

        // Shift along the part axis that lands targetZ on its contact plane,
        // both expressed in the unscaled model frame around the hinge.
        private static float NeckShift(float hingeZ, float ringScale, float plateFaceZ, float targetZ)
            => ringScale > 1e-6f
                ? (targetZ - hingeZ) / ringScale - (plateFaceZ - hingeZ)
                : 0f;

        /// <summary>
        /// Each scale falls back to 1 unless AdaptiveModel is LengthsAndParts; table face height
        /// and heave range still adapt in the other non-Off modes.
        /// </summary>
        private void UpdateAdaptiveScale()
        {
            // Ratio of the scale reference length to 1000 mm, clamped to 0.1..3; e.g. 1500 mm
            // gives 1.5.
            var neutralActuatorLength = Math.Clamp(_scaleReferenceLength / ReferenceActuatorShortest, 0.1f, 3f);
            var actuatorRange = Math.Clamp(StructureData.ActuatorShortest / ReferenceActuatorShortest, 0.1f, 3f);
            var geometricEnabled = AdaptiveModel == AdaptiveModelMode.LengthsAndParts;

            AutoModelScale = geometricEnabled
                ? neutralActuatorLength
                : 1f;
            // Ratio of the hinge circle radius to the reference radius; when the long and short
            // sides are equal, the radius equals the side, as for a regular hexagon (asin of 30°
            // gives 0.5).
            AutoTopTableScale = geometricEnabled
                ? HingeCircleRadius(StructureData.MotionLongSide, StructureData.MotionShortSide) / ReferenceTopHingeRadius
                : 1f;
            AutoBaseTableScale = geometricEnabled
                ? HingeCircleRadius(StructureData.BaseLongSide, StructureData.BaseShortSide) / ReferenceBaseHingeRadius
                : 1f;
            // Manual overrides are honoured only when parts adapt; otherwise every part scale is
            // forced to 1.
            _modelScale = geometricEnabled ? PickScale(ModelScale, AutoModelScale) : 1f;
            _topTableScale = geometricEnabled ? PickScale(TopTableScale, AutoTopTableScale) : 1f;
            _baseTableScale = geometricEnabled ? PickScale(BaseTableScale, AutoBaseTableScale) : 1f;

            // Joint parts follow the motor flange; the default 160 mm flange
            // applies no scaling.
            _legScale = geometricEnabled && MotorFlange > 0
                ? Math.Clamp(MotorFlange / ReferenceMotorFlange, ScaleOverrideMin, ScaleOverrideMax)
                : 1f;

            // Shift the model so the scaled lower table top, scaled about the
            // lower hinge, lands on the part-scaled table top height.
            var lowerBaseModelZ = LowerHingeModelZ + (BaseTableTopModelZ - LowerHingeModelZ) * _legScale;
            // Example: leg scale 1.25 moves the base top from 15 to 82.0005 + (15 − 82.0005) ×
            // 1.25 ≈ −1.75; with part scale 1.2 the shift is −1.75 − 18 = −19.75. With both scales
            // at 1 the shift is 0.
            _modelZShift = geometricEnabled
                ? lowerBaseModelZ - BaseTableTopModelZ * _modelScale
                : 0f;

            // Off gives 1 and LengthsAndParts gives the smaller of the leg and neutral ratios; any
            // other mode uses the shortest-actuator ratio, e.g. 800 mm gives 0.8.
            _lengthScale = AdaptiveModel == AdaptiveModelMode.Off
                ? 1f
                : geometricEnabled ? Math.Min(_legScale, neutralActuatorLength) : actuatorRange;

            // Distance between the table face and the hinge planes, scaled with
            // the parts when they adapt.
            var neutralHeight = StructureData.NeutralHeight;
            // Gap between the configured table middle and the neutral hinge-to-hinge height.
            var tableFaceOffset = StructureData.ZopTableZMiddle + UpperHingeModelZ - LowerHingeModelZ - neutralHeight;
            // Off keeps the gap as is, LengthsAndParts scales it with the parts, and any other
            // mode drops it to zero.
            var scaledTableFaceOffset = AdaptiveModel == AdaptiveModelMode.Off
                ? tableFaceOffset
                : geometricEnabled ? tableFaceOffset * _modelScale : 0f;
            // Height of the top table in the model frame, built from the neutral height, the two
            // hinge planes and the scaled gap.
            _topTableZ = neutralHeight - UpperHingeModelZ + LowerHingeModelZ + scaledTableFaceOffset;
            // The heave limits are offsets from the same neutral plus gap height, so a zero offset
            // is the neutral pose.
            HeaveRangeMin = StructureData.MinHeight - (neutralHeight + scaledTableFaceOffset);
            HeaveRangeMax = StructureData.MaxHeight - (neutralHeight + scaledTableFaceOffset);
        }

        // Scales every leaf geometry about the pivot, ahead of its own transform.
        private static void ScalePart(Model3D model, float scale, Point3D pivot)
        {
            // Without this early return, unscaled parts would get redundant transform layers.
            if (!IsScaled(scale)) return;

            // A Transform3DGroup applies its children in order, so the scale acts in the part's
            // own frame before its existing placement.
            if (model is GeometryModel3D g)
            {
                var scaled = new ScaleTransform3D(scale, scale, scale, pivot.X, pivot.Y, pivot.Z);
                var existing = g.Transform;
                g.Transform = existing != null && !existing.Value.IsIdentity
                    ? new Transform3DGroup { Children = { scaled, existing } }
                    : scaled;
            }
            else if (model is Model3DGroup group)
                // snapshot of the children
                foreach (var child in group.Children.ToList())
                    ScalePart(child, scale, pivot);
        }

        // Annular frosted output platforms: two parallel flat circular annuli
        // fitted from the hinge coordinates of each plate.
        private void InitAnnularTables(Dictionary<string, Material> materialDic)
        {
            // Both fields are reset before the mode check, so a skipped build leaves empty groups
            // and no earlier model.
            _topAnnularModel = new Model3DGroup();
            _baseAnnularModel = new Model3DGroup();
            // Builds only when parts and lengths both adapt and the annular form is selected or
            // forced by ShowAnnularTables.
            if (AdaptiveModel != AdaptiveModelMode.LengthsAndParts || (!ShowAnnularTables && TableForm != TableFormMode.Annular)) return;

            // Every actuator entry must be set, since each one's hinge is read.
            var actuatorHinges = (from actuator in _actuators select actuator.UpperHinge).ToArray();
            _topAnnularModel = AddAnnularTable(materialDic, "TableFace", actuatorHinges, true);

            var lowerActuatorHinges = (from actuator in _actuators select actuator.LowerHinge).ToArray();
            _baseAnnularModel = AddAnnularTable(materialDic, "TableFace", lowerActuatorHinges, false);
        }

        /// <summary>
        /// Centers the ring on the hinge centroid and sizes it from the farthest hinge radius; the
        /// upper ring grows upward from its face and the lower ring downward from the base top.
        /// </summary>
        private Model3DGroup AddAnnularTable(Dictionary<string, Material> materialDic, string materialKey, Vector3[] hinges, bool upper)
        {
            var centerX = hinges.Average(h => h.X);
            var centerY = hinges.Average(h => h.Y);
            var hingeZ = upper ? UpperHingeModelZ : LowerHingeModelZ;

            // The largest distance from the centroid to any hinge; the radii below are all derived
            // from it.
            var farthest = 0f;
            foreach (var h in hinges)
            {
                var dx = h.X - centerX;
                var dy = h.Y - centerY;
                farthest = MathF.Max(farthest, MathF.Sqrt(dx * dx + dy * dy));
            }

            var outerRatio = Math.Clamp(upper ? UpperAnnularOuterRatio : LowerAnnularOuterRatio, 1f, 2f);
            var innerRatio = Math.Clamp(upper ? UpperAnnularInnerRatio : LowerAnnularInnerRatio, 0.1f, 0.9f);
            var thicknessRatio = Math.Clamp(upper ? UpperAnnularThicknessRatio : LowerAnnularThicknessRatio, 0.02f, 3f);

            // Upper ring spans the mounting seats; the outer ratio adds a band
            // outside the outer seat.
            double outerR, innerR;
            if (upper)
            {
                // Example with a farthest radius of 500 and leg scale 1: the seats lie at radii
                // 275 and 420, so the seat width is 145.
                var seatInnerR = farthest + UpperSeatInnerOffset * _legScale;
                var seatOuterR = farthest + UpperSeatOuterOffset * _legScale;
                var seatRadialWidth = Math.Max(seatOuterR - seatInnerR, 1f);
                // With the inner ratio clamped to 0.9, the example gives 275 − 0.1 × 145 = 260.5,
                // just inside the inner seat.
                innerR = seatInnerR - (1 - innerRatio) * seatRadialWidth;
                // The outer band grows with the farthest-to-outer-seat gap: 500 + 0.8 × (500 −
                // 420) = 564 for the default ratio of 1.8.
                outerR = farthest + (outerRatio - 1) * Math.Max(farthest - seatOuterR, 0);
            }
            else
            {
                // Lower ring is sized from the hinge circle alone.
                outerR = farthest * outerRatio;
                // With a farthest radius of 600 and the default ratios: outer radius 810, inner
                // radius 607.5.
                innerR = outerR * innerRatio;
            }

            var topZ = upper
                ? UpperHingeModelZ + UpperTableFaceDistance * _legScale
                : BaseTableTopModelZ * _modelScale;
            var thickness = TableThicknessReference * _legScale * thicknessRatio;
            // The upper plate rises from its face height and the lower plate hangs below the base
            // top, so both faces stay on their contact planes.
            var zBottom = upper ? topZ : topZ - thickness;
            var zTop = upper ? topZ + thickness : topZ;

            var tableBuilder = new MeshBuilder();
            MeshBuilderHelper.AddAnnularPlate(tableBuilder, new Point3D(centerX, centerY, 0.0),
                outerR, innerR, zBottom, zTop, 96);
            var model = new Model3DGroup();
            // The material key must exist in the dictionary, or the indexer throws
            // KeyNotFoundException.
            model.Children.Add(new GeometryModel3D(AssignFrostedTextureCoordinates(tableBuilder.ToMesh()), materialDic[materialKey]));
            // Only the lower table carries the base Z shift, matching the shift
            // UpdateAdaptiveScale computes for the scaled base top.
            if (!upper && IsScaled(_modelZShift))
                model.Transform = new TranslateTransform3D(0, 0, _modelZShift);
            // Added to _ra and also returned, so the caller keeps its own reference.
            _ra.Children.Add(model);
            return model;
        }

        private void InitHexTables(Dictionary<string, Material> materialDic)
        {
            _topHexModel = new Model3DGroup();
            _baseHexModel = new Model3DGroup();
            // Builds only when parts and lengths both adapt and the hexagon form is selected or
            // forced by ShowHexTables.
            if (AdaptiveModel != AdaptiveModelMode.LengthsAndParts || (!ShowHexTables && TableForm != TableFormMode.Hex)) return;

            var actuatorHinges = (from actuator in _actuators select actuator.UpperHinge).ToArray();
            _topHexModel = AddHexTable(materialDic, "TableFace", actuatorHinges, true);

            var lowerActuatorHinges = (from actuator in _actuators select actuator.LowerHinge).ToArray();
            _baseHexModel = AddHexTable(materialDic, "TableFace", lowerActuatorHinges, false);
        }

        /// <summary>
        /// Builds a hexagonal plate around the hinge centroid at the same face heights as the
        /// annular tables; the upper plate can have a rounded hexagonal hole, the lower plate is
        /// solid and is stretched to cover the seat ears.
        /// </summary>
        private Model3DGroup AddHexTable(Dictionary<string, Material> materialDic, string materialKey, Vector3[] hinges, bool upper)
        {
            var centerX = hinges.Average(h => h.X);
            var centerY = hinges.Average(h => h.Y);
            var hingeZ = upper ? UpperHingeModelZ : LowerHingeModelZ;

            // Same face heights as the annular tables.
            var z = upper
                ? UpperHingeModelZ + UpperTableFaceDistance * _legScale
                : BaseTableTopModelZ * _modelScale;

            // Sorting by angle around the centroid makes consecutive hinges adjacent around the
            // hexagon, which BuildHexagon needs to pair edges correctly.
            var ordered = hinges
                .OrderBy(h => MathF.Atan2(h.Y - centerY, h.X - centerX))
                .ToArray();

            // Each plate edge is parallel to an edge of the hinge hexagon and
            // pushed out by the long-leg or short-leg ratio.
            var baseHex = upper
                ? BuildHexagon(ordered, centerX, centerY, z, UpperHexLongRatio, UpperHexShortRatio, coverLowerSeats: false)
                : BuildHexagon(ordered, centerX, centerY, z, LowerHexLongRatio, LowerHexShortRatio, coverLowerSeats: true);

            var thickness = TableThicknessReference * _legScale * Math.Clamp(upper ? UpperAnnularThicknessRatio : LowerAnnularThicknessRatio, 0.02f, 3f);
            var holeRatio = Math.Clamp(UpperHexHoleRatio, 0f, 0.98f);
            MeshGeometry3D tableMesh;
            // Only the upper plate gets a hole, and only when the clamped hole ratio is above
            // 0.01.
            if (upper && holeRatio > ScaleOverrideMin)
            {
                // Ring plate: the hole hexagon's apothem is the hole ratio times
                // the smallest apothem of the outer hexagon, aligned to that edge.
                var positions = baseHex
                    .Select(p => new Point(p.X, p.Y))
                    .ToList();
                // The loop finds the smallest distance from the center to an outer edge midpoint,
                // despite the field's name, and keeps that midpoint's direction as the hole's
                // alignment.
                double maximumHingeRadius = double.MaxValue;
                double alignment = 0;
                for (var vertexIndex = 0; vertexIndex < positions.Count; vertexIndex++)
                {
                    var first = positions[vertexIndex];
                    var second = positions[(vertexIndex + 1) % positions.Count];
                    var edgeCenterX = (first.X + second.X) / 2 - centerX;
                    var edgeCenterY = (first.Y + second.Y) / 2 - centerY;
                    var edgeRadius = Math.Sqrt(edgeCenterX * edgeCenterX + edgeCenterY * edgeCenterY);
                    if (edgeRadius >= maximumHingeRadius) continue;
                    maximumHingeRadius = edgeRadius;
                    alignment = Math.Atan2(edgeCenterY, edgeCenterX);
                }

                // Dividing by cos 30° turns the target apothem into a vertex radius; e.g. 400 ×
                // 0.35 = 140 gives about 161.7.
                var inscribedHoleRadius = maximumHingeRadius
                    * holeRatio
                    / Math.Cos(Math.PI / 6);
                var holePositions = new List<Point>(6);
                for (var holeIndex = 0; holeIndex < 6; holeIndex++)
                {
                    // Offsetting by 30° puts two vertices at alignment ±30°, so the edge between
                    // them is centered on the alignment direction, parallel to the closest outer
                    // edge.
                    var angle = alignment + holeIndex * Math.PI / 3 + Math.PI / 6;
                    holePositions.Add(new Point(
                        centerX + inscribedHoleRadius * Math.Cos(angle),
                        centerY + inscribedHoleRadius * Math.Sin(angle)));
                }

                // The corner blend is at most 0.45 of the hole's vertex radius.
                var innerCornerRadius = inscribedHoleRadius * Math.Clamp(UpperHexHoleCornerRatio, 0f, 0.45f);
                var innerOuter = MeshBuilderHelper.RoundPolygon(holePositions, innerCornerRadius, 8);
                var ringBuilder = new MeshBuilder(false, false, false);
                MeshBuilderHelper.AddRingPlate(ringBuilder, new Point(centerX, centerY),
                    positions, innerOuter, z, z + thickness);
                tableMesh = ringBuilder.ToMesh(true);
            }
            else
            {
                // Solid plate; the lower one extrudes downward.
                tableMesh = MeshBuilderHelper.BuildExtrudedPolygon(baseHex, upper ? thickness : -thickness, 0.001, 0.001);
            }

            var model = new Model3DGroup();
            model.Children.Add(new GeometryModel3D(AssignFrostedTextureCoordinates(tableMesh), materialDic[materialKey]));
            // Same base Z shift as the lower annular table.
            if (!upper && IsScaled(_modelZShift))
                model.Transform = new TranslateTransform3D(0, 0, _modelZShift);
            _ra.Children.Add(model);
            return model;
        }

        /// <summary>
        /// Each hinge-hexagon edge becomes a line n·p = apothem whose normal points at the edge
        /// midpoint. The lower plate's lines are pushed out over the seat ears, every apothem is
        /// scaled by the long or short ratio, and adjacent lines are intersected to give the six
        /// vertices. The hinges must be sorted by angle and number at least six.
        /// </summary>
        private Point3D[] BuildHexagon(
            Vector3[] ordered,
            float centerX,
            float centerY,
            float z,
            float longRatio,
            float shortRatio,
            bool coverLowerSeats)
        {
            // For each of the six hinge-hexagon edges: outward unit normal, the
            // apothem (distance from the center to the edge) and whether that
            // edge is a short leg.
            Span<(float X, float Y)> normals = stackalloc (float, float)[6];
            Span<float> apothems = stackalloc float[6];
            Span<bool> isShortEdge = stackalloc bool[6];

            // The direction from the center to each edge midpoint serves as that edge's outward
            // normal, and the midpoint distance as its apothem.
            for (var edgeIndex = 0; edgeIndex < 6; edgeIndex++)
            {
                var current = ordered[edgeIndex];
                var next = ordered[(edgeIndex + 1) % 6];
                var edgeCenterX = (float)((current.X + next.X) / 2 - centerX);
                var edgeCenterY = (float)((current.Y + next.Y) / 2 - centerY);
                var length = MathF.Sqrt(edgeCenterX * edgeCenterX + edgeCenterY * edgeCenterY);
                // A midpoint at the center has no direction, so a unit +Y normal avoids dividing
                // by zero.
                if (length < 1e-3f)
                {
                    edgeCenterX = 0; edgeCenterY = 1; length = 1;
                }

                normals[edgeIndex] = (edgeCenterX / length, edgeCenterY / length);
                apothems[edgeIndex] = length;

                var first = current;
                var second = next;
                var radialX = (float)(first.X - centerX);
                var radialY = (float)(first.Y - centerY);
                var edgeX = (float)(second.X - centerX);
                var edgeY = (float)(second.Y - centerY);
                // atan2 of the cross product's magnitude and the dot product gives the unsigned
                // angle (0..π) between the two hinge radii; an edge under 60° is the shorter side
                // of the alternating hexagon.
                var surfaceAngle = MathF.Atan2(MathF.Abs(radialX * edgeY - radialY * edgeX), radialX * edgeX + radialY * edgeY);
                isShortEdge[edgeIndex] = surfaceAngle < MathF.PI / 3f;
            }

            if (coverLowerSeats)
            {
                // Push the edges out so both corners of every lower seat ear
                // stay inside the plate.
                var halfOuter = LowerSeatOuterOffset * _legScale;
                // With leg scale 1, each ear corner sits 204 mm outward and 82 mm to either side
                // of its hinge.
                var halfWidth = LowerSeatHalfWidth * _legScale;
                foreach (var hinge in ordered)
                {
                    var seatX = (float)(hinge.X - centerX);
                    var seatY = (float)(hinge.Y - centerY);
                    var seatLength = MathF.Sqrt(seatX * seatX + seatY * seatY);
                    // A hinge at the centroid has no radial direction and is skipped.
                    if (seatLength < 1e-3f) continue;
                    seatX /= seatLength;
                    seatY /= seatLength;

                    // side takes −1 and +1, giving the two outer corners of the ear.
                    for (var side = -1; side <= 1; side += 2)
                    {
                        var candidateX = (float)hinge.X + seatX * halfOuter - seatY * halfWidth * side - centerX;
                        var candidateY = (float)hinge.Y + seatY * halfOuter + seatX * halfWidth * side - centerY;
                        for (var edgeIndex = 0; edgeIndex < 6; edgeIndex++)
                        {
                            // Projection of the corner onto the edge normal; raising the apothem
                            // to at least this keeps the corner inside that edge line.
                            var apothem = candidateX * normals[edgeIndex].X
                                        + candidateY * normals[edgeIndex].Y;
                            apothems[edgeIndex] = MathF.Max(apothems[edgeIndex], apothem);
                        }
                    }
                }
            }

            longRatio = Math.Clamp(longRatio, 0.3f, 3.0f);
            shortRatio = Math.Clamp(shortRatio, 0.3f, 3.0f);
            // The ratios apply after the seat coverage, so a ratio below 1 can pull an edge back
            // inside a seat corner.
            for (var edgeIndex = 0; edgeIndex < 6; edgeIndex++)
                apothems[edgeIndex] *= isShortEdge[edgeIndex] ? shortRatio : longRatio;

            // Vertex between each pair of adjacent edges: intersection of the
            // two edge lines n·p = apothem.
            var result = new Point3D[6];
            // Cramer's rule solves the two line equations; vertex i lies between edge i and edge i
            // + 1.
            for (var i = 0; i < 6; i++)
            {
                var j = (i + 1) % 6;
                var determinant = normals[i].X * normals[j].Y - normals[i].Y * normals[j].X;
                // Parallel adjacent normals give a zero determinant; inv then becomes 0, so that
                // vertex collapses onto the center rather than becoming infinite.
                var inv = MathF.Abs(determinant) > 1e-6f ? 1f / determinant : 0f;
                var vx = (apothems[i] * normals[j].Y - normals[i].Y * apothems[j]) * inv;
                var vy = (normals[i].X * apothems[j] - apothems[i] * normals[j].X) * inv;
                result[i] = new Point3D(centerX + vx, centerY + vy, z);
            }
            return result;
        }

        /// <summary>
        /// Scales the leaves in place and, if a scale was applied, wraps the model in a new group;
        /// at scale 1 the original model is returned untouched.
        /// </summary>
        private static Model3D WrapScaled(Model3D model, float scale, Point3D pivot)
        {
            if (!IsScaled(scale)) return model;
            ScalePart(model, scale, pivot);
            return new Model3DGroup { Children = { model } };
        }

        /// <summary>
        /// Scales x and y about the vertical axis through the origin and z about the hinge plane;
        /// e.g. xy 1.2 maps (100, 0, hingeZ + 10) to (120, 0, hingeZ + 10 × zScale).
        /// </summary>
        private static Model3DGroup ScaleTable(Model3DGroup group, float xyScale, float zScale, float hingeZ)
        {
            // When both scales are within 1e-6 of 1, the group is returned as it is, with no
            // wrapper.
            if (!IsScaled(xyScale) && !IsScaled(zScale)) return group;

            // The scale goes on an outer group so the table's own transform
            // is kept.
            var scaledGroup = new Model3DGroup
            {
                Transform = new ScaleTransform3D(xyScale, xyScale, zScale, 0, 0, hingeZ)
            };
            scaledGroup.Children.Add(group);
            // The extra outer group leaves the scaled group free to carry its own transform
            // without touching the table's.
            return new Model3DGroup { Children = { scaledGroup } };
        }
    }
}
