/*
 * Builds the WPF 3D models for one actuator: a shell with two sealing-cover segments, and an upper
 * fork with its pushrod. Every point starts in fixed model coordinates and goes through Transform
 * with a hinge offset, a rotation rz and optional mirroring, so the same geometry can be placed at
 * any hinge. Leg scaling pivots on a joint: shell and pushrod points are scaled about it before
 * Transform, while the fork parts are built first and then scaled as a whole about the transformed
 * joint. Shell and pushrod ends are not taken from their second points but are cut along that line
 * at StructureData.ActuatorShortest minus a length offset. The material dictionary must hold the
 * keys ActuatorShell, SealingCover, UpperHingeFork and Pushrod, or its indexer throws.
 */
using HelixToolkit.Wpf;
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Converters;
using PlcXYZ = System.Numerics.Vector3;
using ModelPoint3D = System.Windows.Media.Media3D.Point3D;
using Material = System.Windows.Media.Media3D.Material;

namespace MotionHost.ThreeD
{
    public partial class SixDof3DView : UserControl
    {
        /// <summary>
        /// Returns a group of three cylinders: the shell from point 0 to the cut point f1, then two
        /// cover segments on points 1–2 and 2–3, each shifted along the shell axis so they follow
        /// the cut end.
        /// </summary>
        private Model3DGroup InitActuatorShell(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset, float rz, bool mirror, Vector2 mirrorAxis)
        {
            var group = new Model3DGroup();
            var meshBuilder = new MeshBuilder();

            // Four points on the shell axis in model coordinates, bottom to top; their Z values
            // rise from point 1 to point 3.
            var actuatorShellPoints = new[]
            {
                new Vector3(231.40028f, -882.77045f, ShellBottomModelZ),
                new Vector3(521.62555f, -574.1034f,  683.6431f),
                new Vector3(540.6255f,  -553.8956f,  712.4647f),
                new Vector3(552.50037f, -541.26605f, 730.47754f),
            };
            // Pivot for leg scaling; points move away from it by _legScale, so the lower joint
            // itself stays fixed.
            var lowerJoint = new Vector3(125.00037f, -995.92944f, LowerHingeModelZ);
            // With a scale of 2, a point 100 units from the joint ends up 200 units from it. When
            // IsScaled rejects the scale, points are returned unchanged.
            Vector3 AtJoint(Vector3 point) => !IsScaled(_legScale)
                ? point
                : lowerJoint + (point - lowerJoint) * _legScale;
            // Scaling comes before Transform so the pivot is the joint in model space, not the
            // placed joint.
            var transformedPoints = new[]
            {
                Transform(AtJoint(actuatorShellPoints[0]), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(AtJoint(actuatorShellPoints[1]), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(AtJoint(actuatorShellPoints[2]), lowerHingeOffset, rz, mirror, mirrorAxis),
                Transform(AtJoint(actuatorShellPoints[3]), lowerHingeOffset, rz, mirror, mirrorAxis),
            };
            // Base thickness, passed as the cylinder's size argument and scaled with the leg.
            const float shellRadius = 53f;
            float scaledShellRadius = shellRadius * _legScale;

            // The drawn shell length shrinks by 370 × _lengthScale from the shortest actuator
            // length, so with a scale of 1 it is ActuatorShortest − 370.
            float targetDrivenLength = StructureData.ActuatorShortest - 370 * _lengthScale;

            var s1 = transformedPoints[0];
            var d1 = transformedPoints[1];

            // f1 is the end of the shell, found by PointAlongLine on the s1–d1 line at
            // targetDrivenLength; it can fall short of d1 or go past it.
            var f1 = ThreeDMath.PointAlongLine(s1, d1, targetDrivenLength, 1e-06f);

            // Gap between the nominal top d1 and the real end f1; the cover segments are moved by
            // this much so they attach to the shell end.
            float offset = Vector3.Distance(d1, f1);

            // The sign tells the direction: if d1 sits at Z 700 and f1 at Z 650, the end is below
            // d1, and offset becomes −50 so the covers move back along rodDir.
            if (d1.Z > f1.Z)
                offset = -offset;

            // Direction from the shell bottom to its end, used as the shift axis for both cover
            // segments.
            var rodDir = f1 - s1;
            meshBuilder.AddCylinder(new Point3D(s1.X, s1.Y, s1.Z), new Point3D(f1.X, f1.Y, f1.Z), scaledShellRadius);

            // ToMesh(true) freezes the mesh; the shell gets its own builder and model because it
            // uses a different material from the covers.
            var geometryModel3D = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["ActuatorShell"]);
            group.Children.Add(geometryModel3D);

            // First cover segment: same thickness as the shell, but its ends are moved by offset
            // so its start matches the shell's end.
            var seg2A = transformedPoints[1];
            var seg2B = transformedPoints[2];
            // A fresh builder is needed for each segment; reusing one would merge that segment's
            // triangles into the previous mesh.
            meshBuilder = new MeshBuilder();
            var g = ThreeDMath.MovePoint(seg2A, rodDir, offset);
            var h = ThreeDMath.MovePoint(seg2B, rodDir, offset);
            meshBuilder.AddCylinder(new Point3D(g.X, g.Y, g.Z), new Point3D(h.X, h.Y, h.Z), scaledShellRadius);
            var tube = new Model3DGroup { Children = { new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["SealingCover"]) } };
            group.Children.Add(tube);

            meshBuilder = new MeshBuilder();
            var seg3A = transformedPoints[2];
            var seg3B = transformedPoints[3];
            var g1 = ThreeDMath.MovePoint(seg3A, rodDir, offset);
            var h1 = ThreeDMath.MovePoint(seg3B, rodDir, offset);
            // The last segment uses a thinner size of 35, scaled with the leg, and the same shift
            // as the first cover.
            meshBuilder.AddCylinder(new Point3D(g1.X, g1.Y, g1.Z), new Point3D(h1.X, h1.Y, h1.Z), 35f * _legScale);
            tube = new Model3DGroup { Children = { new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["SealingCover"]) } };
            group.Children.Add(tube);
            return group;
        }

        /// <summary>
        /// Builds the fork's closed box and its two extruded ear plates, scales them about the
        /// upper joint, then adds the pushrod, which is scaled through its own points.
        /// </summary>
        private Model3DGroup InitUpperFork(Dictionary<string, Material> materialDic, Vector2 upperHingeOffset, float rz, bool mirror, Vector2 mirrorAxis)
        {
            var group = new Model3DGroup();
            MeshBuilder meshBuilder;
            GeometryModel3D geometryModel3D;
            ModelPoint3D p1;
            // Points 1–4 and 5–8 are the two ends of a box; 9–12 are where the two plate strips
            // end.
            var fork1 = Transform(new Vector3(599.326f, -532.450f, -209.725f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork2 = Transform(new Vector3(571.229f, -581.115f, -157.082f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork3 = Transform(new Vector3(515.175f, -539.979f, -148.971f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork4 = Transform(new Vector3(543.272f, -491.314f, -201.614f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork5 = Transform(new Vector3(606.045f, -523.353f, -209.430f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork6 = Transform(new Vector3(572.110f, -582.130f, -145.848f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork7 = Transform(new Vector3(516.056f, -540.994f, -137.738f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork8 = Transform(new Vector3(549.991f, -482.216f, -201.319f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork9 = Transform(new Vector3(591.188f, -508.293f, -172.722f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork10 = Transform(new Vector3(572.578f, -540.526f, -137.855f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork11 = Transform(new Vector3(556.563f, -528.773f, -135.537f), upperHingeOffset, rz, mirror, mirrorAxis);
            var fork12 = Transform(new Vector3(575.173f, -496.540f, -170.404f), upperHingeOffset, rz, mirror, mirrorAxis);
            meshBuilder = new MeshBuilder();
            // End cap on points 1–4; the four quads after it connect each edge of that cap with
            // the matching edge of 5–8 to close the sides.
            meshBuilder.AddQuad(new Point3D(fork1.X, fork1.Y, fork1.Z),
                                new Point3D(fork2.X, fork2.Y, fork2.Z),
                                new Point3D(fork3.X, fork3.Y, fork3.Z),
                                new Point3D(fork4.X, fork4.Y, fork4.Z));
            meshBuilder.AddQuad(new Point3D(fork1.X, fork1.Y, fork1.Z),
                                new Point3D(fork2.X, fork2.Y, fork2.Z),
                                new Point3D(fork6.X, fork6.Y, fork6.Z),
                                new Point3D(fork5.X, fork5.Y, fork5.Z));
            meshBuilder.AddQuad(new Point3D(fork2.X, fork2.Y, fork2.Z),
                                new Point3D(fork3.X, fork3.Y, fork3.Z),
                                new Point3D(fork7.X, fork7.Y, fork7.Z),
                                new Point3D(fork6.X, fork6.Y, fork6.Z));
            meshBuilder.AddQuad(new Point3D(fork3.X, fork3.Y, fork3.Z),
                                new Point3D(fork4.X, fork4.Y, fork4.Z),
                                new Point3D(fork8.X, fork8.Y, fork8.Z),
                                new Point3D(fork7.X, fork7.Y, fork7.Z));
            meshBuilder.AddQuad(new Point3D(fork4.X, fork4.Y, fork4.Z),
                                new Point3D(fork1.X, fork1.Y, fork1.Z),
                                new Point3D(fork5.X, fork5.Y, fork5.Z),
                                new Point3D(fork8.X, fork8.Y, fork8.Z));
            // Two strips rise from edges 5–6 and 7–8 toward points 9–12.
            meshBuilder.AddQuad(new Point3D(fork5.X, fork5.Y, fork5.Z),
                                new Point3D(fork6.X, fork6.Y, fork6.Z),
                                new Point3D(fork10.X, fork10.Y, fork10.Z),
                                new Point3D(fork9.X, fork9.Y, fork9.Z));
            meshBuilder.AddQuad(new Point3D(fork7.X, fork7.Y, fork7.Z),
                                new Point3D(fork8.X, fork8.Y, fork8.Z),
                                new Point3D(fork12.X, fork12.Y, fork12.Z),
                                new Point3D(fork11.X, fork11.Y, fork11.Z));
            // The outline starts on fork5 and ends on fork8, so the extruded ear shares its base
            // edge with the box.
            var upperContour = new ModelPoint3D[]
            {
                new(606.045f, -523.353f, -209.430f),
                new(644.995f, -481.928f, -150.347f),
                new(648.343f, -476.650f, -143.681f),
                new(649.553f, -470.331f, -137.194f),
                new(648.542f, -463.401f, -131.327f),
                new(645.379f, -456.331f, -126.479f),
                new(640.281f, -449.604f, -122.981f),
                new(633.593f, -443.678f, -121.073f),
                new(625.773f, -438.957f, -120.882f),
                new(617.352f, -435.763f, -122.423f),
                new(608.906f, -434.313f, -125.591f),
                new(601.009f, -434.706f, -130.170f),
                new(594.199f, -436.916f, -135.847f),
                new(588.941f, -440.791f, -142.236f),
                new(549.991f, -482.216f, -201.319f),
            }.Select(point => Transform(new Vector3((float)point.X, (float)point.Y, (float)point.Z), upperHingeOffset, rz, mirror, mirrorAxis))
             .Select(point => new ModelPoint3D(point.X, point.Y, point.Z))
             .ToArray();
            // The two ears extrude in opposite directions, and both signs swap when mirroring.
            var upperLift = mirror ? -20 : 20;
            var upperFork = new GeometryModel3D(MeshBuilderHelper.BuildExtrudedPolygon(upperContour, upperLift), materialDic["UpperHingeFork"]);
            group.Children.Add(upperFork);

            // This outline runs from fork6 to fork7, so the second ear sits on the box's opposite
            // edge.
            var upperFork2Contour = new ModelPoint3D[]
            {
                new(572.110f, -582.130f, -145.848f),
                new(611.060f, -540.705f, -86.765f),
                new(614.408f, -535.428f, -80.100f),
                new(615.617f, -529.109f, -73.612f),
                new(614.607f, -522.178f, -67.745f),
                new(611.444f, -515.108f, -62.897f),
                new(606.345f, -508.381f, -59.400f),
                new(599.658f, -502.455f, -57.491f),
                new(591.838f, -497.734f, -57.301f),
                new(583.417f, -494.540f, -58.842f),
                new(574.971f, -493.090f, -62.010f),
                new(567.074f, -493.483f, -66.588f),
                new(560.264f, -495.693f, -72.265f),
                new(555.006f, -499.569f, -78.654f),
                new(516.056f, -540.994f, -137.738f),
            }.Select(point => Transform(new Vector3((float)point.X, (float)point.Y, (float)point.Z), upperHingeOffset, rz, mirror, mirrorAxis))
               .Select(point => new ModelPoint3D(point.X, point.Y, point.Z))
               .ToArray();

            var upperFork2Lift = mirror ? 20 : -20;
            var upperFork2 = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(upperFork2Contour, upperFork2Lift),
                materialDic["UpperHingeFork"]);

            group.Children.Add(upperFork2);

            // OrientOutward is applied to the quad mesh, and BackMaterial is set so faces render
            // from both sides.
            geometryModel3D = new GeometryModel3D(MeshBuilderHelper.OrientOutward(meshBuilder.ToMesh()), materialDic["UpperHingeFork"]) { BackMaterial = materialDic["UpperHingeFork"] };
            group.Children.Add(geometryModel3D);

            // Pivot for leg scaling on the fork and pushrod.
            var upperJoint = new Vector3(600.00146f, -490.747f, UpperHingeModelZ);
            Vector3 AtJoint(Vector3 point) => !IsScaled(_legScale)
                ? point
                : upperJoint + (point - upperJoint) * _legScale;
            // The fork parts are already placed, so they are scaled about the transformed joint
            // p1.
            p1 = ToPoint(Transform(upperJoint, upperHingeOffset, rz, mirror, mirrorAxis));
            // This iterates over a copy of the children. It runs before the pushrod is added, so
            // the pushrod is not scaled twice, since its points are already scaled by AtJoint.
            foreach (var part in group.Children.ToList())
            {
                ScalePart(part, _legScale, p1);
            }

            meshBuilder = new MeshBuilder();

            var actuatorShellPoints = new[]
            {
                new Vector3(557.352f, -536.106f, -179.193f),
                new Vector3(293.62524f, -816.591f, -579.2427f),
            };
            // Pushrod axis: from the point at the fork toward the lower end, scaled about the
            // upper joint before placement.
            var transformedPoints = actuatorShellPoints.Select(point => Transform(AtJoint(point), upperHingeOffset, rz, mirror, mirrorAxis)).ToArray();

            const float pushrodPartsLength = 161.3983f;
            // The pushrod's length offset depends on the adaptation mode: Off uses a fixed 120,
            // LengthsAndParts uses 370 * _lengthScale like the shell, and any other mode uses the
            // parts length scaled by _modelScale, for example 161.3983 × 1.5 ≈ 242.1.
            var pushrodLengthOffset = AdaptiveModel switch
            {
                AdaptiveModelMode.Off => 120f,
                AdaptiveModelMode.LengthsAndParts => 370f * _lengthScale,
                _ => pushrodPartsLength * _modelScale,
            };
            // With ActuatorShortest of 600 and the Off mode, the pushrod is drawn 480 long from s1
            // toward d1.
            float targetDrivenLength = StructureData.ActuatorShortest - pushrodLengthOffset;

            var s1 = transformedPoints[0];
            var d1 = transformedPoints[1];

            var f2 = ThreeDMath.PointAlongLine(s1, d1, targetDrivenLength, 1e-06f);

            // Thickness 24.5 scaled with the leg, with 32 divisions around the circumference.
            meshBuilder.AddCylinder(new Point3D(s1.X, s1.Y, s1.Z), new Point3D(f2.X, f2.Y, f2.Z), 24.5 * _legScale, 32);
            geometryModel3D = new GeometryModel3D(meshBuilder.ToMesh(true), materialDic["Pushrod"]);
            group.Children.Add(geometryModel3D);
            return group;
        }
        private static ModelPoint3D ToPoint(Vector3 value)
            => new ModelPoint3D(value.X, value.Y, value.Z);

        /// <summary>
        /// Scales about the origin, so the point's distance from (0,0,0) changes too.
        /// </summary>
        private static ModelPoint3D ScalePoint(ModelPoint3D value, float scale)
            => new ModelPoint3D(value.X * scale, value.Y * scale, value.Z * scale);

        /// <summary>
        /// Keeps the pivot fixed: the value (10,0,0) with pivot (4,0,0) and scale 1.5 gives 4 + 6 ×
        /// 1.5 = 13, so (13,0,0).
        /// </summary>
        private static ModelPoint3D ScalePointAbout(ModelPoint3D value, ModelPoint3D pivot, float scale)
            => new ModelPoint3D(
                pivot.X + (value.X - pivot.X) * scale,
                pivot.Y + (value.Y - pivot.Y) * scale,
                pivot.Z + (value.Z - pivot.Z) * scale);

        /// <summary>
        /// Places a model-space point. The order is offset, then rotation by rz, then optional
        /// mirroring about mirrorAxis, then RotateZ90. Changing the order would move the hinge
        /// offset into a different frame.
        /// </summary>
        private static Vector3 Transform(Vector3 point, Vector2 offset, float rz, bool mirror, Vector2 mirrorAxis)
        {
            // The offset only changes X and Y: (10,20,30) with offset (5,−5) becomes (15,15,30)
            // before rotation.
            point += new Vector3(offset.X, offset.Y, 0f);
            point = ThreeDMath.RotatePoint(point, Vector3.Zero, new Vector3(0.0f, 0.0f, rz));
            if (mirror) point = ThreeDMath.MirrorPointAboutAxisXY(point, mirrorAxis);
            // The final RotateZ90 step runs for every point, mirrored or not.
            point = ThreeDMath.RotateZ90(point);
            return point;
        }
    }
}
