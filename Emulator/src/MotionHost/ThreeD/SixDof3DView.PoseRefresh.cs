/*
 * Poses the 3D model of a six-leg motion platform from the current Surge, Sway, Heave, Roll, Pitch
 * and Yaw, and redraws optional measurement rulers. RefreshPose builds one rotate-then-translate
 * transform for the top table and shares it with the table variants and the turntable. It then
 * walks the six actuators, moving each upper hinge into world space, recording the leg length in
 * CurrentLegLengths, and rotating the fork, actuator body and joint shafts so each leg joins its
 * two hinges. Leg endpoints and leg 0's motor axis then go to UpdateLegLengthRuler, which rebuilds
 * the ruler geometry and labels from them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using MaterialGroup = System.Windows.Media.Media3D.MaterialGroup;
using Point = System.Windows.Point;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;
using WpfQuaternion = System.Windows.Media.Media3D.Quaternion;

namespace MotionHost.ThreeD
{
    public partial class SixDof3DView : UserControl
    {
		public enum JointBaseType
		{
			Legacy,
			BallJoint
		}

		public enum TableFormMode
		{
			Grid,
			Annular,
			Hex
		}

		/// <summary>
		/// Per-leg geometry and parts. The upper hinge, piston rod bottom and upper shaft points
		/// are in top-table coordinates and are moved by the pose each refresh. The lower hinge,
		/// shell top and lower shaft points are used as they stand, in the fixed base frame.
		/// </summary>
		private class Actuator
		{
			public Vector3 UpperHinge { get; set; }

			public Vector3 LowerHinge { get; set; }

			public Vector3 PistonRodBottomCenter { get; set; }

			public Vector3 PistonRodTopCenter { get; set; }

			public Vector3 PistonRodShellTopCenter { get; set; }

			public Vector3 LowerJointShaftAxisPoint1 { get; set; }

			public Vector3 LowerJointShaftAxisPoint2 { get; set; }

			public Vector3 LowerJointShaftHolePoint1 { get; set; }

			public Vector3 LowerJointShaftHolePoint2 { get; set; }

			public Vector3 LowerJointShaftHoleAxis { get; set; }

			public Vector3 UpperJointShaftAxisPoint1 { get; set; }

			public Vector3 UpperJointShaftAxisPoint2 { get; set; }

			public Vector3 UpperJointShaftHolePoint1 { get; set; }

			public Vector3 UpperJointShaftHolePoint2 { get; set; }

			/// <summary>
			/// A model that is not a group, including null, counts as having geometry, because the
			/// as-cast yields null. Only a Model3DGroup with no children is treated as empty.
			/// </summary>
			private static bool HasGeometry(Model3D model)
			{
				Model3DGroup group = model as Model3DGroup;
				return group == null || group.Children.Count > 0;
			}

			/// <summary>
			/// Optional shaft and pin parts are left out when they are empty groups, and the
			/// remaining parts are always yielded in this fixed order.
			/// </summary>
			public IEnumerable<Model3D> Models()
			{
				if (HasGeometry(LowerJointShaft))
				{
					yield return LowerJointShaft;
				}
				if (HasGeometry(LowerJointPin))
				{
					yield return LowerJointPin;
				}
				yield return ActuatorBase;
				yield return Motor;
				yield return ActuatorShell;
				yield return UpperFork;
				if (HasGeometry(UpperJointShaft))
				{
					yield return UpperJointShaft;
				}
				if (HasGeometry(UpperJointPin))
				{
					yield return UpperJointPin;
				}
				yield return UpperJointBase;
				yield return LowerJointBase;
			}

			public Model3D LowerJointShaft { get; set; }

			public Model3D LowerJointPin { get; set; }

			public Model3D ActuatorBase { get; set; }

			public Model3D Motor { get; set; }

			public Vector3 MotorPoint1 { get; set; }

			public Vector3 MotorPoint2 { get; set; }

			public Model3D ActuatorShell { get; set; }

			public Model3D UpperFork { get; set; }

			public Model3D UpperJointShaft { get; set; }

			public Model3D UpperJointPin { get; set; }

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

		public enum AdaptiveModelMode
		{
			Off,
			Lengths,
			LengthsAndParts
		}

		/// <summary>
		/// Immutable snapshot of a camera's position, look direction and up direction.
		/// </summary>
		private readonly struct CameraPose
		{
			public Point3D Position { get; }

			public Vector3D LookDirection { get; }

			public Vector3D UpDirection { get; }

			public CameraPose(Point3D position, Vector3D lookDirection, Vector3D upDirection)
			{
				Position = position;
				LookDirection = lookDirection;
				UpDirection = upDirection;
			}
		}

		public static readonly DependencyProperty ShowFrameRateProperty = DependencyProperty.Register("ShowFrameRate", typeof(bool), typeof(SixDof3DView), new PropertyMetadata(false));

		/// <summary>
		/// Evaluated once at type initialisation, like the other static readonly fields here.
		/// </summary>
		private static readonly float ReferenceBaseHingeRadius = HingeCircleRadius(1600f, 250f);

		private static readonly float ReferenceTopHingeRadius = HingeCircleRadius(1200f, 250f);

		/// <summary>
		/// BuildMaterials runs on the first read of Value. Later reads reuse the same dictionary.
		/// </summary>
		private static readonly Lazy<Dictionary<string, Material>> MaterialsCache = new Lazy<Dictionary<string, Material>>(BuildMaterials);

		private static readonly HashSet<Material> FaceAtlasMaterials = new HashSet<Material>();

		private static readonly Color TableBaseColor = Color.FromRgb(185, 185, 185);

		public static readonly DependencyProperty IsTurntableVisibleProperty = DependencyProperty.Register("IsTurntableVisible", typeof(bool), typeof(SixDof3DView), new PropertyMetadata(false, IsTurntableVisiblePropertyChanged));

		/// <summary>
		/// Permutation mapping the loop index of an actuator to its slot in CurrentLegLengths. For
		/// example, actuator 0 writes slot 3 and actuator 5 writes slot 0.
		/// </summary>
		private static readonly int[] ActuatorToStructureIndex = new int[6] { 3, 4, 5, 2, 1, 0 };

		private void RefreshPose()
		{
            // The refresh flag is cleared before any transforms are rebuilt.
            this._needRefresh = false;
			float tableZ = _topTableZ + Heave;
			Transform3DGroup topTransform = new Transform3DGroup();
			// Transform3DGroup applies its children in order, so the table rotates about its own
			// origin before being moved to (Surge, Sway, tableZ).
			QuaternionRotation3D topRotation = new QuaternionRotation3D(ThreeDMath.MakeQuaternion(Roll, Pitch, Yaw));
			topTransform.Children.Add(new RotateTransform3D(topRotation));
			topTransform.Children.Add(new TranslateTransform3D(Surge, Sway, tableZ));
			_topTableModel.Transform = topTransform;
			_topAnnularModel.Transform = topTransform;
			_topHexModel.Transform = topTransform;
			// The turntable spin about Z comes before topTransform, so the turntable turns within
			// the table frame and then follows the table's pose.
			RotateTransform3D turntableRotation = new RotateTransform3D(new QuaternionRotation3D(ThreeDMath.MakeQuaternion(0.0, 0.0, -TurntableAngle)));
			Transform3DGroup turntableTransform = new Transform3DGroup();
			turntableTransform.Children.Add(turntableRotation);
			turntableTransform.Children.Add(topTransform);
			_turntableModel.Transform = turntableTransform;
			_turntablePointModel.Transform = turntableTransform;
			// The arrays are allocated only when a ruler visual exists. Otherwise they stay null
			// and UpdateLegLengthRuler returns at once.
			Vector3[] legLowers = ((_legLengthRulerVisual != null) ? new Vector3[6] : null);
			Vector3[] legUppers = ((_legLengthRulerVisual != null) ? new Vector3[6] : null);
			Vector3 motorCenter = Vector3.Zero;
			// Fallback motor data, replaced only when leg 0 is measured for the ruler.
			Vector3 motorAxis = new Vector3(0f, 1f, 0f);
			for (int i = 0; i < 6; i++)
			{
				Actuator actuator = _actuators[i];
				actuator.UpperJointBase.Transform = topTransform;
				// The System.Numerics rotation matching the WPF table rotation, so the hinge
				// points computed by hand land where the rendered table puts them.
				Quaternion topOrientation = ThreeDMath.MakeQuaternionLikeWpf(Roll, Pitch, Yaw);
				Vector3 upperHinge = Vector3.Transform(actuator.UpperHinge, topOrientation);
				upperHinge += new Vector3(Surge, Sway, tableZ);
				Point3D upperHingePoint = new Point3D(upperHinge.X, upperHinge.Y, upperHinge.Z);
				// The lower hinge is fixed in the base frame, so the leg length is its distance to
				// the moved upper hinge.
				CurrentLegLengths[ActuatorToStructureIndex[i]] = Vector3.Distance(actuator.LowerHinge, upperHinge);
				if (legLowers != null && legUppers != null)
				{
					legLowers[i] = actuator.LowerHinge;
					legUppers[i] = upperHinge;
				}
				Vector3 pistonRodBottom = Vector3.Transform(actuator.PistonRodBottomCenter, topOrientation);
				pistonRodBottom += new Vector3(Surge, Sway, tableZ);
				// Finds the rotation about the upper hinge that swings the rod bottom onto the
				// line toward the lower hinge, pointing the fork down the leg.
				Quaternion forkRotation = ThreeDMath.RotationFromP1ToLineOfP2(upperHinge, pistonRodBottom, actuator.LowerHinge, 1E-06f);
				pistonRodBottom = ThreeDMath.RotatePoint(pistonRodBottom, upperHinge, forkRotation);
				Transform3DGroup forkTransform = new Transform3DGroup();
				forkTransform.Children.Add(topTransform);
				// The rotation centre is the world-space upper hinge, because this rotation is
				// applied after the table has already been posed.
				forkTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(new WpfQuaternion(forkRotation.X, forkRotation.Y, forkRotation.Z, forkRotation.W)), upperHingePoint));
				actuator.UpperFork.Transform = forkTransform;
				actuator.UpperJointPin.Transform = forkTransform;
				// The body pivots about the fixed lower hinge until the shell top lies on the line
				// to the upper hinge. No table transform is involved, since these parts live in
				// the base frame.
				Quaternion actuatorRotation = ThreeDMath.RotationFromP1ToLineOfP2(actuator.LowerHinge, actuator.PistonRodShellTopCenter, upperHinge, 1E-06f);
				Transform3DGroup actuatorTransform = new Transform3DGroup();
				Point3D lowerHingePoint = new Point3D(actuator.LowerHinge.X, actuator.LowerHinge.Y, actuator.LowerHinge.Z);
				RotateTransform3D item = new RotateTransform3D(new QuaternionRotation3D(new WpfQuaternion(actuatorRotation.X, actuatorRotation.Y, actuatorRotation.Z, actuatorRotation.W)), lowerHingePoint);
				actuatorTransform.Children.Add(item);
				actuator.ActuatorBase.Transform = actuatorTransform;
				actuator.Motor.Transform = actuatorTransform;
				actuator.ActuatorShell.Transform = actuatorTransform;
				actuator.LowerJointPin.Transform = actuatorTransform;
				// Only leg 0's motor is measured. Its two end points are moved into world space to
				// give a midpoint and a unit axis, and +Y is used when the points coincide.
				if (i == 0 && _legLengthRulerVisual != null)
				{
					Point3D motorPoint1 = actuatorTransform.Transform(ToPoint(actuator.MotorPoint1));
					Point3D motorPoint2 = actuatorTransform.Transform(ToPoint(actuator.MotorPoint2));
					Vector3 motorStart = new Vector3((float)motorPoint1.X, (float)motorPoint1.Y, (float)motorPoint1.Z);
					Vector3 motorEnd = new Vector3((float)motorPoint2.X, (float)motorPoint2.Y, (float)motorPoint2.Z);
					motorCenter = (motorStart + motorEnd) * 0.5f;
					Vector3 motorDirection = motorEnd - motorStart;
					motorAxis = ((motorDirection.LengthSquared() > 1E-06f) ? Vector3.Normalize(motorDirection) : new Vector3(0f, 1f, 0f));
				}
				if (i == 0 && _referenceMotorVisual != null)
				{
					// The offset is applied first and the leg 0 body transform after it, so the
					// reference motor rides along with that leg.
					Transform3DGroup referenceMotorTransform = new Transform3DGroup();
					referenceMotorTransform.Children.Add(new TranslateTransform3D(_referenceMotorOffset.X, _referenceMotorOffset.Y, _referenceMotorOffset.Z));
					referenceMotorTransform.Children.Add(actuatorTransform);
					_referenceMotorVisual.Transform = referenceMotorTransform;
				}
				// The lower shaft axis is made perpendicular to both the pin axis and the leg
				// direction. FromTo then turns the modelled hole axis onto it about the lower
				// hinge.
				Vector3 shaftAxis = Vector3.Cross(Vector3.Normalize(actuator.LowerJointShaftAxisPoint2 - actuator.LowerJointShaftAxisPoint1), Vector3.Normalize(upperHinge - actuator.LowerHinge));
				Quaternion shaftRotation = ThreeDMath.FromTo(actuator.LowerJointShaftHoleAxis, shaftAxis, 1E-06f);
				actuator.LowerJointShaft.Transform = new RotateTransform3D(new QuaternionRotation3D(new WpfQuaternion(shaftRotation.X, shaftRotation.Y, shaftRotation.Z, shaftRotation.W)), lowerHingePoint);
				// Upper shaft points are posed with the table, then the same cross-product rule is
				// applied using the leg direction pointing downward.
				Vector3 upperShaftAxisPoint2 = Vector3.Transform(actuator.UpperJointShaftAxisPoint2, topOrientation) + new Vector3(Surge, Sway, tableZ);
				Vector3 upperShaftAxisPoint1 = Vector3.Transform(actuator.UpperJointShaftAxisPoint1, topOrientation);
				upperShaftAxisPoint1 += new Vector3(Surge, Sway, tableZ);
				shaftAxis = Vector3.Cross(Vector3.Normalize(upperShaftAxisPoint2 - upperShaftAxisPoint1), Vector3.Normalize(actuator.LowerHinge - upperHinge));
				Vector3 upperShaftHolePoint1 = Vector3.Transform(actuator.UpperJointShaftHolePoint1, topOrientation) + new Vector3(Surge, Sway, tableZ);
				Vector3 upperShaftHolePoint2 = Vector3.Transform(actuator.UpperJointShaftHolePoint2, topOrientation);
				upperShaftHolePoint2 += new Vector3(Surge, Sway, tableZ);
				shaftRotation = ThreeDMath.FromTo(Vector3.Normalize(upperShaftHolePoint1 - upperShaftHolePoint2), shaftAxis, 1E-06f);
				Transform3DGroup upperShaftTransform = new Transform3DGroup();
				upperShaftTransform.Children.Add(topTransform);
				// As with the fork, this rotation follows topTransform and pivots about the
				// world-space upper hinge.
				upperShaftTransform.Children.Add(new RotateTransform3D(new QuaternionRotation3D(new WpfQuaternion(shaftRotation.X, shaftRotation.Y, shaftRotation.Z, shaftRotation.W)), upperHingePoint));
				actuator.UpperJointShaft.Transform = upperShaftTransform;
			}
			// Always called, and it returns without effect when the arrays were not allocated.
			UpdateLegLengthRuler(legLowers, legUppers, motorCenter, motorAxis);
		}

		/// <summary>
		/// Rebuilds the ruler content. It runs only when the visual, both materials and both arrays
		/// are present, and it stores its inputs in the _last fields.
		/// </summary>
		private void UpdateLegLengthRuler(Vector3[]? lowers, Vector3[]? uppers, Vector3 motorCenter, Vector3 motorAxis)
		{
			if (_legLengthRulerVisual == null || lowers == null || uppers == null || _legLengthLineMaterial == null || _motorDiameterLineMaterial == null)
			{
				return;
			}
			_lastLegLowers = lowers;
			_lastLegUppers = uppers;
			_lastMotorCenter = motorCenter;
			_lastMotorAxis = motorAxis;
			Model3DGroup rulerGroup = new Model3DGroup();
			for (int i = 0; i < 6; i++)
			{
				Vector3 lower = lowers[i];
				Vector3 upper = uppers[i];
				Vector3 legDirection = Vector3.Normalize(upper - lower);
				// The ruler is pushed sideways, perpendicular to the leg and to the horizontal
				// radial direction of its lower hinge. Fallback axes cover a hinge on the Z axis
				// or a leg parallel to the first choice.
				Vector3 radial = new Vector3(lower.X, lower.Y, 0f);
				Vector3 offset = ((radial.LengthSquared() > 1E-06f) ? Vector3.Cross(legDirection, Vector3.Normalize(radial)) : Vector3.Cross(legDirection, new Vector3(1f, 0f, 0f)));
				if (offset.LengthSquared() < 1E-06f)
				{
					offset = Vector3.Cross(legDirection, new Vector3(1f, 0f, 0f));
				}
				if (offset.LengthSquared() < 1E-06f)
				{
					offset = new Vector3(1f, 0f, 0f);
				}
				// The side offset is 60 units long.
				offset = Vector3.Normalize(offset) * 60f;
				rulerGroup.Children.Add(MakeRulerLine(lower + offset, upper + offset, _legLengthLineMaterial, 4));
				if (i != 0)
				{
					continue;
				}
				// Only leg 0 also gets the motor-diameter ruler and the labels.
				Vector3 viewDirection = GetViewDirection();
				// The side direction is perpendicular to both the motor axis and the view
				// direction, so the ruler lies across the screen.
				Vector3 side = Vector3.Cross(motorAxis, viewDirection);
				if (side.LengthSquared() < 1E-06f)
				{
					side = Vector3.Cross(motorAxis, new Vector3(1f, 0f, 0f));
				}
				side = Vector3.Normalize(side);
				float motorDiameter = ReferenceMotorFlange * _legScale;
				float labelDistance = motorDiameter * 0.5f + 100f;
				// Subtracting the view direction moves the ruler centre toward the viewer, so it
				// sits in front of the motor.
				Vector3 rulerCenter = motorCenter - viewDirection * labelDistance;
				float rulerLength = motorDiameter;
				ProjectionCamera camera = ViewPort3d.Camera;
				if (camera != null)
				{
					Point3D position = camera.Position;
					Vector3 cameraPosition = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
					float cameraDistance = Vector3.Distance(motorCenter, cameraPosition);
					if (cameraDistance > labelDistance + 1f)
					{
						// This scales the ruler down for perspective so it looks as wide as the
						// motor at the motor's depth. For example, a diameter of 100, a label
						// distance of 150 and a camera distance of 1000 give 100·850/1000 = 85.
						rulerLength = motorDiameter * (cameraDistance - labelDistance) / cameraDistance;
					}
				}
				Vector3 rulerStart = rulerCenter - side * (rulerLength * 0.5f);
				Vector3 rulerEnd = rulerCenter + side * (rulerLength * 0.5f);
				rulerGroup.Children.Add(MakeRulerLine(rulerStart, rulerEnd, _motorDiameterLineMaterial, 6));
				if (_legLengthLabel != null)
				{
					_legLengthLabel.Position = ToPoint(upper + offset * 1.5f + legDirection * 30f);
					// The label text shows the hinge-to-hinge distance to one decimal place.
					_legLengthLabel.Text = $"腿长 {Vector3.Distance(lower, upper):0.0}mm";
				}
				if (_motorDiameterLabel != null)
				{
					// The format "0.#" drops a trailing zero, so 120.0 prints as 120.
					_motorDiameterLabel.Text = $"{motorDiameter:0.#}mm";
					_motorDiameterLabel.Position = ToPoint(rulerCenter + side * (motorDiameter * 0.5f + 10f));
				}
			}
			// The whole group is replaced on every call, with nothing kept from earlier rulers.
			_legLengthRulerVisual.Content = rulerGroup;
		}

		/// <summary>
		/// Builds a cylinder between a and b with 32 segments and both ends capped. ToMesh(true)
		/// freezes the mesh.
		/// </summary>
		private static GeometryModel3D MakeRulerLine(Vector3 a, Vector3 b, Material material, int diameter)
		{
			MeshBuilder builder = new MeshBuilder();
			builder.AddCylinder(ToPoint(a), ToPoint(b), diameter, 32, true, true);
			return new GeometryModel3D(builder.ToMesh(true), material);
		}

		/// <summary>
		/// Returns the camera's normalised look direction, or -Z when there is no camera or its
		/// look vector is near zero.
		/// </summary>
		private Vector3 GetViewDirection()
		{
			ProjectionCamera camera = ViewPort3d.Camera;
			Vector3 result;
			if (camera != null)
			{
				result = new Vector3((float)camera.LookDirection.X, (float)camera.LookDirection.Y, (float)camera.LookDirection.Z);
				if (result.LengthSquared() > 1E-09f)
				{
					return Vector3.Normalize(result);
				}
			}
			result = new Vector3(0f, 0f, -1f);
			return result;
		}
	}
}
