/*
 * Builds the static base frame and table plates of a six-degree-of-freedom motion platform as WPF
 * 3D geometry, and drives per-frame updates of the view. InitBase derives model-space offsets from
 * the first three actuators' lower hinges and uses them to size and place every extruded beam and
 * plate, then scales the group and adds it to _ra. SetPose records a new pose only when some value
 * moves by more than 0.001, and raises _needRefresh. CompositionTarget_Rendering runs each frame:
 * it consumes that flag through a rate gate, steps any camera animation, and redraws the
 * leg-length ruler when the view direction has turned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Numerics;

using ValteNo.CommonModule;
using HelixToolkit.Wpf;
using System.Collections.Concurrent;
using System.Text.Json;
using MotionHost.Controls;

namespace MotionHost.ThreeD
{
    /// <summary>
    /// Interaction logic for SixDof3DView.xaml
    /// </summary>
    public partial class SixDof3DView : UserControl
    {
        /// <summary>
        /// Every rectangle below is laid out in an unrotated frame, then turned by RotateZ90 and
        /// extruded. The three hinge offsets computed first widen or shift the beams, so the frame
        /// follows the actuator layout. materialDic must contain the keys "BaseTable" and
        /// "TablePlate", or the dictionary lookup throws. _actuators needs at least three entries.
        /// </summary>
        private void InitBase(Dictionary<string, Material> materialDic)
        {
            // 模型坐标=真实尺寸/_baseTableScale（S12Z42.pdf 软定标）+模型中心 refinement
            float scale = _baseTableScale;

            // Actuator 0's lower hinge is rotated by -90° about Z into the layout frame before the
            // offset is taken. Its X and Y are divided by the scale, but its Z is not. The
            // result's Y moves the front cross rails, and its X sizes the 9-2 plate.
            Vector3 firstLowerHinge = ThreeDMath.RotateZN90(_actuators[0].LowerHinge);
            Vector3 lowerHinge0Model = new Vector3(
                firstLowerHinge.X / scale - 125.000370f,
                firstLowerHinge.Y / scale + 995.929443f,
                firstLowerHinge.Z - LowerHingeModelZ);

            // Actuator 1's offset X widens every cross rail symmetrically and pushes the four
            // longitudinal beams outward. Its offset Y places the fifth cross rail.
            Vector3 lastLowerHinge = ThreeDMath.RotateZN90(_actuators[1].LowerHinge);
            Vector3 lowerHinge1Model = new Vector3(
                lastLowerHinge.X / scale - 925.00037f,
                lastLowerHinge.Y / scale - 389.711273f,
                lastLowerHinge.Z - LowerHingeModelZ);

            // Actuator 2's offset Y sets the far end of the frame, through the last cross rail and
            // the end of the longitudinal beams. Its X places the inner edge of plates 10-2 and
            // 11-2.
            Vector3 middleLowerHinge = ThreeDMath.RotateZN90(_actuators[2].LowerHinge);
            Vector3 middleLowerHingeModel = new Vector3(
                middleLowerHinge.X / scale - 800.000061f,
                middleLowerHinge.Y / scale - 606.217712f,
                middleLowerHinge.Z - LowerHingeModelZ);
            Model3DGroup result = new Model3DGroup();
            var mb = new MeshBuilder();
            mb.AddBox(new Point3D(0, -1180+ lowerHinge0Model.Y, -40), 2349.8 + lowerHinge1Model.X * 2, 80, 79.8);
            float x = -1174.9f - lowerHinge1Model.X;
            float y = -1180 + lowerHinge0Model.Y + 40;
            float x2 = -x;
            float y2 = -1180 + lowerHinge0Model.Y - 40;
            float z = -80f;
            // Cross rail, 80 thick in Y and extruded by 80. For example, with both offsets zero, x
            // runs from -1174.9 to 1174.9, a width of 2349.8, and y runs from -1140 to -1220. The
            // corners are rotated by +90° about Z, undoing the -90° used on the hinges.
            GeometryModel3D geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y, z)),
            ThreeDMath.RotateZ90(new Vector3(x, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y, z))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 80.000000, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);


            // The second rail runs between x = -481.4 - offset and its mirror, so it is much
            // shorter than the full-width rails. Its centre Y still follows actuator 0's offset.
            mb.AddBox(new Point3D(0, -938.6 + lowerHinge0Model.Y, -40), 962.8 + lowerHinge1Model.X * 2, 60, 100);
            x = -481.4f - lowerHinge1Model.X;
            y = -938.6f + lowerHinge0Model.Y + 40;
            x2 = -x;
            y2 = -938.6f + lowerHinge0Model.Y - 40;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y, z)),
            ThreeDMath.RotateZ90(new Vector3(x, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y, z))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 80.000000, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            // This rail and the next sit at fixed Y values. They do not move with any hinge
            // offset, and only their width changes.
            mb.AddBox(new Point3D(0, -737.5, -40), 2349.8 + lowerHinge1Model.X * 2, 80, 79.8);

            x = -1174.9f - lowerHinge1Model.X;
            y = -697.5f;
            x2 = -x;
            y2 = -777.5f;
            z = -80f;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y, z)),
            ThreeDMath.RotateZ90(new Vector3(x, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y, z))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 80.000000, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            mb.AddBox(new Point3D(0, -315, -40), 2349.8 + lowerHinge1Model.X * 2, 80, 79.8);
            float x3 = -1174.9f - lowerHinge1Model.X;
            y = -275;
            float x4 = -x3;
            y2 = -355;
            z = -80f;
            // Uses its own x3 and x4 instead of reusing x and x2, but the values are the same as
            // those of the full-width rails.
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x3, y, z)),
            ThreeDMath.RotateZ90(new Vector3(x3, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x4, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x4, y, z))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 80.000000, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            // Placed from actuator 1's offset Y, not actuator 0's.
            mb.AddBox(new Point3D(0, 365 + lowerHinge1Model.Y, -40), 2349.8 + lowerHinge1Model.X * 2, 80, 80);
            x = -1174.9f - lowerHinge1Model.X;
            y = 365 + lowerHinge1Model.Y + 40;
            x2 = -x;
            y2 = 365 + lowerHinge1Model.Y - 40;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y, z)),
            ThreeDMath.RotateZ90(new Vector3(x, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y, z))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 80.000000, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            // The last cross rail's band, 845 + offset ± 40, defines the far end of the frame. The
            // longitudinal beams end at its outer edge, 884.9 + offset.
            mb.AddBox(new Point3D(0, 845 + middleLowerHingeModel.Y, -40), 2349.8 + lowerHinge1Model.X * 2, 80, 79.8);
            x = -1174.9f - lowerHinge1Model.X;
            y = 845 + middleLowerHingeModel.Y + 40;
            x2 = -x;
            y2 = 845 + middleLowerHingeModel.Y - 40;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y, z)),
            ThreeDMath.RotateZ90(new Vector3(x, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y2, z)),
            ThreeDMath.RotateZ90(new Vector3(x2, y, z))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 80.000000, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            // First of four longitudinal beams, each 80 wide in X. They are placed at ±1135 and
            // ±515, shifted outward by actuator 1's offset X. Each runs from y = -1219.9 +
            // offset0.Y to 884.9 + offset2.Y, so it spans both end rails. With zero offsets that
            // length is 2104.8.
            mb.AddBox(new Point3D(-1135 - lowerHinge1Model.X, -167.5 + (lowerHinge0Model.Y + middleLowerHingeModel.Y) / 2, -40), 80, 2104.8 - lowerHinge0Model.Y + middleLowerHingeModel.Y, 80);
            x = -1135 - lowerHinge1Model.X - 40;
            x2 = -1135 - lowerHinge1Model.X + 40;
            float y7 = -1219.9f + lowerHinge0Model.Y;
            float y8 = 884.9f + middleLowerHingeModel.Y;
            // The start plane is lifted 0.1 above z = -80 and the extrusion depth is 79.9, not 80.
            // As a result these beams do not share the exact z = -80 plane that the cross rails
            // use.
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y7, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x, y8, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y8, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y7, z+0.1f))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), -79.900001525878906, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            mb.AddBox(new Point3D(-515 - lowerHinge1Model.X, -167.5 + (lowerHinge0Model.Y + middleLowerHingeModel.Y) / 2, -40), 80, 2104.8 - lowerHinge0Model.Y + middleLowerHingeModel.Y, 80);
            x = -515 - lowerHinge1Model.X - 40;
            x2 = -515 - lowerHinge1Model.X + 40;
            float y9 = -1219.9f + lowerHinge0Model.Y;
            float y10 = 884.9f + middleLowerHingeModel.Y;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y9, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x, y10, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y10, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y9, z+0.1f))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), -79.900001525878906, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            mb.AddBox(new Point3D(515 + lowerHinge1Model.X, -167.5 + (lowerHinge0Model.Y + middleLowerHingeModel.Y) / 2, -40), 80, 2104.8 - lowerHinge0Model.Y + middleLowerHingeModel.Y, 80);
            x = 515 + lowerHinge1Model.X - 40;
            x2 = 515 + lowerHinge1Model.X + 40;
            float y11 = -1219.9f + lowerHinge0Model.Y;
            float y12 = 884.9f + middleLowerHingeModel.Y;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y11, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x, y12, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y12, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y11, z+0.1f))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), -79.900001525878906, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);

            mb.AddBox(new Point3D(1135 + lowerHinge1Model.X, -167.5 + (lowerHinge0Model.Y + middleLowerHingeModel.Y) / 2, -40), 80, 2104.8 - lowerHinge0Model.Y + middleLowerHingeModel.Y, 80);
            x = 1135 + lowerHinge1Model.X - 40;
            x2 = 1135 + lowerHinge1Model.X + 40;
            float y13 = -1219.9f + lowerHinge0Model.Y;
            float y14 = 884.9f + middleLowerHingeModel.Y;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x, y13, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x, y14, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y14, z+0.1f)),
            ThreeDMath.RotateZ90(new Vector3(x2, y13, z+0.1f))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), -79.900001525878906, 0.001, 0.001), materialDic["BaseTable"]);
            result.Children.Add(geometryModel3D);




            //-----------------------------------------以下是桌板-----------------------------------------
            //9-2
            float x5 = 320 + lowerHinge0Model.X;
            float y15 = -1192 + lowerHinge0Model.Y;
            float x6 = -320 - lowerHinge0Model.X;
            float y16 = -945 + lowerHinge0Model.Y;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x5, y15, 0)),
            ThreeDMath.RotateZ90(new Vector3(x5, y16, 0)),
            ThreeDMath.RotateZ90(new Vector3(x6, y16, 0)),
            ThreeDMath.RotateZ90(new Vector3(x6, y15, 0))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 15, 0.001, 0.001), materialDic["TablePlate"]);
            result.Children.Add(geometryModel3D);
            //10-2
            float x7 = 1135 + lowerHinge1Model.X;
            float y17 = 355 + lowerHinge1Model.Y;
            float x8 = 820 + middleLowerHingeModel.X;
            float y18 = 845 + middleLowerHingeModel.Y;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x7, y17, 0)),
            ThreeDMath.RotateZ90(new Vector3(x7, y18, 0)),
            ThreeDMath.RotateZ90(new Vector3(x8, y18, 0)),
            ThreeDMath.RotateZ90(new Vector3(x8, y17, 0))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), 15, 0.001, 0.001), materialDic["TablePlate"]);
            result.Children.Add(geometryModel3D);
            //11-2
            float x9 = -1135 - lowerHinge1Model.X;
            float y19 = 355 + lowerHinge1Model.Y;
            float x10 = -820 - middleLowerHingeModel.X;
            float y20 = 845 + middleLowerHingeModel.Y;
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(new Vector3[4]
            {
            ThreeDMath.RotateZ90(new Vector3(x9, y19, 0)),
            ThreeDMath.RotateZ90(new Vector3(x9, y20, 0)),
            ThreeDMath.RotateZ90(new Vector3(x10, y20, 0)),
            ThreeDMath.RotateZ90(new Vector3(x10, y19, 0))
            }.Select((Vector3 v) => new Point3D(v.X, v.Y, v.Z)).ToArray(), -15, 0.001, 0.001), materialDic["TablePlate"]);
            result.Children.Add(geometryModel3D);

            // The hand-laid geometry is in model units. ScaleTable receives both _baseTableScale
            // and _modelScale, and the Z shift is applied as a separate transform only when
            // IsScaled accepts _modelZShift.
            Model3DGroup scaledTable = ScaleTable(result, _baseTableScale, _modelScale, 0f);
            if (IsScaled(_modelZShift))
                scaledTable.Transform = new TranslateTransform3D(0, 0, _modelZShift);

            // The base is shown for table form 0, or when all forms are kept, or when the adaptive
            // mode is anything other than LengthsAndParts. In every other case the built group is
            // thrown away.
            if ((int)TableForm == 0 || KeepAllTableForms || AdaptiveModel != AdaptiveModelMode.LengthsAndParts)
            {
                _ra.Children.Add(scaledTable);
            }

        }

        /// <summary>
        /// This is the last accepted pose. It is written only by SetPose, and then only when at
        /// least one component has moved past the threshold.
        /// </summary>
        public float Roll { get; private set; } = 0;
        public float Pitch { get; private set; } = 0;
        public float Yaw { get; private set; } = 0;
        public float Surge { get; private set; } = 0;
        public float Sway { get; private set; } = 0;
        public float Heave { get; private set; } = 0;
        public float TurntableAngle { get; private set; } = 0;

        /// <summary>
        /// Any NaN or infinite argument drops the whole call silently, and the previous pose stays
        /// in place. When one component passes the threshold, all seven are overwritten together.
        /// Each comparison is made against the stored value, not the previous call's value, so slow
        /// drift still adds up. For example, a stored roll of 1.0 fed 1.0005 and then 1.0010 causes
        /// no update, but 1.0015 is accepted.
        /// </summary>
        public void SetPose(float roll, float pitch, float yaw, float surge, float sway, float heave, float turntableAngle = 0.0f)
        {
            if (!float.IsFinite(roll) || !float.IsFinite(pitch) || !float.IsFinite(yaw)
              || !float.IsFinite(surge) || !float.IsFinite(sway) || !float.IsFinite(heave)
              || !float.IsFinite(turntableAngle))
            {
                return;
            }
            // 仅在位姿发生变化时才触发刷新。这样控制器先写入 Setpoint→下一帧收到
            // Feedback 再写入同一组值时，第二帧会直接跳过重复刷新。
            // 阈值沿用原代码的 0.001。
            if (Math.Abs(Roll - roll) > 1e-3 || Math.Abs(Pitch - pitch) > 1e-3 || Math.Abs(Yaw - yaw) > 1e-3
                || Math.Abs(Surge - surge) > 1e-3 || Math.Abs(Sway - sway) > 1e-3
                || Math.Abs(Heave - heave) > 1e-3
                || Math.Abs(TurntableAngle - turntableAngle) > 1e-3)
            {
                Roll = roll;
                Pitch = pitch;
                Yaw = yaw;
                Surge = surge;
                Sway = sway;
                Heave = heave;
                TurntableAngle = turntableAngle;
                _needRefresh = true;
            }
        }

        /// <summary>3D 视窗姿态刷新上限（Hz）。</summary>
        public static int PoseRefreshRate { get; set; } = AppSettings.Defaults.PoseRefreshRate;

        /// <summary>
        /// 若有位姿变更请求，则刷新一次。3D 视窗刷新代价较高，受 PoseRefreshRate 限频。
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            // RefreshPose runs only when a change is pending and the gate says a refresh is due at
            // this frame. A pending change that arrives between gated frames waits in _needRefresh
            // rather than being lost.
            if (_needRefresh && _poseRefreshGate.IsDue(e))
            {
                RefreshPose();
            }
            // The camera animation is sampled by wall-clock time since it started, not by frame
            // count. A slow frame therefore jumps ahead instead of slowing the animation down.
            if (_isCameraAnimationRunning)
            {
                TimeSpan elapsed = DateTime.Now - _cameraAnimationStartTime;
                double num = elapsed.TotalMilliseconds;
                // The nine animation channels are read in a fixed order: indices 0 to 2 are the
                // look direction, 3 to 5 the up vector, and 6 to 8 the position.
                ViewPort3d.Camera.LookDirection = new Vector3D(_daArray[0].GetValue(num), _daArray[1].GetValue(num), _daArray[2].GetValue(num));
                ViewPort3d.Camera.UpDirection = new Vector3D(_daArray[3].GetValue(num), _daArray[4].GetValue(num), _daArray[5].GetValue(num));
                ViewPort3d.Camera.Position = new Point3D(_daArray[6].GetValue(num), _daArray[7].GetValue(num), _daArray[8].GetValue(num));
                // On the first frame past CameraAnimationMs, the sampled values are still applied,
                // and then ResetCamera runs and the animation stops.
                if (num > CameraAnimationMs)
                {
                    _isCameraAnimationRunning = false;
                    ResetCamera();
                }
            }

            // The ruler is redrawn only after at least one leg update has stored its lower and
            // upper points.
            if (_legLengthRulerVisual != null  && _lastLegLowers != null && _lastLegUppers != null)
            {
                var viewDir = GetViewDirection();
                var dot = Vector3.Dot(viewDir, _lastRulerCameraDir);
                // If both vectors are unit length, 0.9999 corresponds to a turn of about 0.81°.
                // Smaller camera moves do not redraw the ruler. _lastRulerCameraDir changes only
                // on a redraw, so slow orbiting still triggers one after the total turn passes
                // that angle.
                if (dot < 0.9999f)
                {
                    _lastRulerCameraDir = viewDir;
                    UpdateLegLengthRuler(_lastLegLowers, _lastLegUppers, _lastMotorCenter, _lastMotorAxis);
                }
            }
        }
    }
}
