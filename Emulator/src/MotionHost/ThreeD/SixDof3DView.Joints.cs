/*
 * Builds the WPF 3D models for the hinge joints of the six-degree-of-freedom view: the lower and
 * upper hinge bases, sphere-tipped supports, joint pins and the upper hinge shaft. The transformed
 * builders run their fixed model-space points through Transform with a shared hinge offset,
 * rotation rz and mirror settings. The points then become HelixToolkit meshes (extruded polygons,
 * cylinders, spheres, annular plates), and each mesh is wrapped in a GeometryModel3D whose
 * material is looked up by key in the caller's dictionary. The base builders return a composite
 * group plus its sub-groups. A neck height raises or lowers the mounting plate, and BuildNeck
 * fills the gap, using NewellNormal to orient the fill block.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace MotionHost.ThreeD
{
    /// <summary>
    /// SixDof3DView.xaml 的交互逻辑
    /// </summary>
    public partial class SixDof3DView : UserControl
    {
        /// <summary>
        /// Returns (assembly, plate group, profile group, spline group); the first item holds the
        /// other three as children, so adding it to a scene shows everything while the others reach
        /// one part each. materialDic must hold "LowerHingeBase", or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private static (Model3DGroup, Model3DGroup, Model3DGroup, Model3DGroup) InitLowerJointBase(
        Dictionary<string, System.Windows.Media.Media3D.Material> materialDic,
        Vector2 lowerHingeOffset,
        float rz,
        bool mirror,
        Vector2 mirrorAxis,
        float neckHeight)
        {
            // Plate and neck go into upperPlateGroup, the extruded side profile into
            // topPlateGroup, and the three spline cylinders into splineGroup.
            Model3DGroup modelGroup = new Model3DGroup();
            Model3DGroup splineGroup = new Model3DGroup();
            Model3DGroup upperPlateGroup = new Model3DGroup();
            Model3DGroup topPlateGroup = new Model3DGroup();

            MeshBuilder builder = new MeshBuilder();

            // The plate sits neckHeight below z 35, the bottom edge of the side profile built
            // below; e.g. neckHeight 10 puts it at z 25 and the neck fills the 10-unit gap, while
            // neckHeight 0 leaves the plate touching the profile.
            float topModelZ = 35f - neckHeight;
            // Rectangle spanning x 43..207 and y -1190.7..-1070.7, a 164 by 120 footprint, with
            // every corner at topModelZ.
            Vector3[] vertices =
            [
                Transform(new Vector3(207, -1190.7f, topModelZ), lowerHingeOffset, rz, mirror,mirrorAxis),
                Transform(new Vector3(43, -1190.7f, topModelZ), lowerHingeOffset, rz, mirror,mirrorAxis),
                Transform(new Vector3(43, -1070.7f, topModelZ), lowerHingeOffset, rz, mirror,mirrorAxis),
                Transform(new Vector3(207, -1070.7f, topModelZ), lowerHingeOffset, rz, mirror,mirrorAxis)
            ];
            // The extrusion distance changes sign with mirror; every extrusion in this file
            // follows the same sign rule.
            double offset = mirror ? -20 : 20;
            var meshGeometry = MeshBuilderHelper.BuildExtrudedPolygon(
                            [.. vertices.Select(v => new Point3D(v.X, v.Y, v.Z))],
                            offset);
            GeometryModel3D geometry = new GeometryModel3D(meshGeometry, materialDic["LowerHingeBase"]);
            upperPlateGroup.Children.Add(geometry);

            // Three coaxial cylinders along Y at x 125: 3-unit collars (size 52) at both plate
            // ends, y -1190.7 and -1070.7, and a 20-unit stub (size 41) from -1193.7 to -1213.7
            // that continues outward from the first collar.
            Vector3 spline1Start = Transform(new Vector3(125f, -1193.7f, LowerSeatHalfWidth), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 spline1End = Transform(new Vector3(125f, -1190.7f, LowerSeatHalfWidth), lowerHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(spline1Start.X, spline1Start.Y, spline1Start.Z), new Point3D(spline1End.X, spline1End.Y, spline1End.Z), 52, 32, true, true);
            Vector3 spline2Start = Transform(new Vector3(125f, -1213.7f, LowerSeatHalfWidth), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 spline2End = Transform(new Vector3(125f, -1193.7f, LowerSeatHalfWidth), lowerHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(spline2Start.X, spline2Start.Y, spline2Start.Z), new Point3D(spline2End.X, spline2End.Y, spline2End.Z), 41, 32, true, true);
            Vector3 spline3Start = Transform(new Vector3(125f, -1067.7f, LowerSeatHalfWidth), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 spline3End = Transform(new Vector3(125f, -1070.7f, LowerSeatHalfWidth), lowerHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(spline3Start.X, spline3Start.Y, spline3Start.Z), new Point3D(spline3End.X, spline3End.Y, spline3End.Z), 52, 32, true, true);

            // All three cylinders share one builder, so they form a single mesh; ToMesh(true)
            // freezes it.
            splineGroup.Children.Add(new GeometryModel3D(builder.ToMesh(true), materialDic["LowerHingeBase"]));

            // Six-point outline in the plane y = -1190.7, in order around the shape: up at x
            // TableThicknessReference from z 35 to 98, across the top at z 134 from x 100 to 150,
            // down at x 180 from z 98 to 35; the closing edge back to the first point is the
            // bottom at z 35.
            Vector3 bottomPlateStart = Transform(new Vector3(TableThicknessReference, -1190.7f, 35f), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 bottomPlateEnd = Transform(new Vector3(TableThicknessReference, -1190.7f, 98f), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 topOffsetStart = Transform(new Vector3(100f, -1190.7f, 134f), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 topOffsetEnd = Transform(new Vector3(150f, -1190.7f, 134f), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 bottomOffsetStart = Transform(new Vector3(180f, -1190.7f, 98f), lowerHingeOffset, rz, mirror, mirrorAxis);
            Vector3 bottomOffsetEnd = Transform(new Vector3(180f, -1190.7f, 35f), lowerHingeOffset, rz, mirror, mirrorAxis);
            // 120.2 is close to the 120-unit Y span of the plate above.
            double thickness = mirror ? -120.2 : 120.2;
            Vector3[] profile =
            {
                bottomPlateStart,
                bottomPlateEnd,
                topOffsetStart,
                topOffsetEnd,
                bottomOffsetStart,
                bottomOffsetEnd
            };
            MeshGeometry3D leftNeckGeometry = MeshBuilderHelper.BuildExtrudedPolygon(
                [.. profile.Select(v => new Point3D(v.X, v.Y, v.Z))],
                thickness);
            topPlateGroup.Children.Add(new GeometryModel3D(leftNeckGeometry, materialDic["LowerHingeBase"]));

            // Only a positive height gets a neck; a zero or negative neckHeight still shifts the
            // plate but adds no fill block.
            if (neckHeight > 0.0001f)
            {
                // The profile's first and last points form its bottom edge at z 35, which
                // BuildNeck sweeps through the profile thickness and extends by -neckHeight; the
                // result joins the plate group, so transforms on that group move it with the
                // plate.
                var neckGeometry = BuildNeck(bottomPlateStart, bottomOffsetEnd, bottomPlateEnd, topOffsetStart, profile, (float)thickness, -neckHeight, materialDic["LowerHingeBase"]);
                if (neckGeometry is not null)
                    upperPlateGroup.Children.Add(neckGeometry);
            }

            // The tuple returns these same group instances, so changing a sub-group later changes
            // the assembly too.
            modelGroup.Children.Add(upperPlateGroup);
            modelGroup.Children.Add(topPlateGroup);
            modelGroup.Children.Add(splineGroup);

            return (modelGroup, upperPlateGroup, topPlateGroup, splineGroup);
        }

        /// <summary>
        /// Counterpart of InitLowerJointBase for the upper hinge, with the same group layout and
        /// return order. Here the plate is raised by neckHeight above UpperPlateFaceModelZ, the
        /// neck grows by +neckHeight from the profile's top edge, and the material key is
        /// "UpperHingeBase".
        /// </summary>
        private static (Model3DGroup, Model3DGroup, Model3DGroup, Model3DGroup) InitUpperJointBase(
        Dictionary<string, System.Windows.Media.Media3D.Material> materialDic,
        Vector2 upperHingeOffset,
        float rz,
        bool mirror,
        Vector2 mirrorAxis,
        float neckHeight)
        {
            Model3DGroup modelGroup = new Model3DGroup();
            Model3DGroup splineGroup = new Model3DGroup();
            Model3DGroup upperGroup = new Model3DGroup();
            Model3DGroup topPlateGroup = new Model3DGroup();

            MeshBuilder builder = new MeshBuilder();

            // E.g. neckHeight 10 puts the plate 10 above UpperPlateFaceModelZ, and the neck fills
            // those 10 units.
            float topModelZ = UpperPlateFaceModelZ + neckHeight;

            // The same 164 by 120 rectangle as the lower plate, turned in the XY plane: its edges
            // run (82, 142.03) and (103.92, -60).
            Vector3[] vertices =
            [
                Transform(new Vector3(373.02222f, -454.38718f, topModelZ), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(455.02173f, -312.35892f, topModelZ), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(558.9443f, -372.35913f, topModelZ), upperHingeOffset, rz, mirror, mirrorAxis),
                Transform(new Vector3(476.9446f, -514.38727f, topModelZ), upperHingeOffset, rz, mirror, mirrorAxis)
            ];

            double offset = mirror ? -20 : 20;

            var meshGeometry = MeshBuilderHelper.BuildExtrudedPolygon(
                            [.. vertices.Select(v => new Point3D(v.X, v.Y, v.Z))],
                            offset);
            GeometryModel3D geometry = new GeometryModel3D(meshGeometry, materialDic["UpperHingeBase"]);
            upperGroup.Children.Add(geometry);

            // Six-point outline in a vertical plane; every XY position lies on one line along
            // (-15, -25.98), while z goes -67.5, -130.5, -166.5, -166.5, -130.5, -67.5. The
            // closing edge from the last point to the first is the top at z -67.5, the edge
            // BuildNeck extrudes.
            Vector3 hollowCylinderStart = Transform(new Vector3(545.445f, -395.742f, -67.5f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 hollowCylinderEnd = Transform(new Vector3(545.445f, -395.742f, -130.5f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 markerCylinderStart = Transform(new Vector3(530.445f, -421.722f, -166.5f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 markerCylinderEnd = Transform(new Vector3(505.445f, -465.024f, -166.5f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 rightFaceStart = Transform(new Vector3(490.445f, -491.004f, -130.5f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 rightFaceEnd = Transform(new Vector3(490.445f, -491.004f, -67.5f), upperHingeOffset, rz, mirror, mirrorAxis);
            double thickness = mirror ? -120.2 : 120.2;
            Vector3[] profile =
            {
                hollowCylinderStart,
                hollowCylinderEnd,
                markerCylinderStart,
                markerCylinderEnd,
                rightFaceStart,
                rightFaceEnd
            };
            MeshGeometry3D neckGeometry = MeshBuilderHelper.BuildExtrudedPolygon(
                [.. profile.Select(v => new Point3D(v.X, v.Y, v.Z))],
                thickness);
            GeometryModel3D neckGeometry3D = new GeometryModel3D(neckGeometry, materialDic["UpperHingeBase"]);
            topPlateGroup.Children.Add(neckGeometry3D);

            // Same guard as the lower base, but the neck starts from the z -67.5 top edge and uses
            // +neckHeight.
            if (neckHeight > 0.0001f)
            {
                GeometryModel3D solidTransitionGeometry = BuildNeck(
                    hollowCylinderStart,
                    rightFaceEnd,
                    hollowCylinderEnd,
                    markerCylinderStart,
                    profile,
                    (float)thickness,
                    neckHeight,
                    materialDic["UpperHingeBase"]);
                if (solidTransitionGeometry is not null)
                    upperGroup.Children.Add(solidTransitionGeometry);
            }

            // Spline cylinders at z -114.5 along the direction (-0.866, 0.5): 3-unit collars at
            // each end of a 120-unit span, plus an 18.5-unit stub continuing outward from the
            // second collar.
            Vector3 splineStart1 = Transform(new Vector3(517.9446f, -443.373f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 splineStart1ALT = Transform(new Vector3(520.54285f, -444.87296f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(splineStart1.X, splineStart1.Y, splineStart1.Z), new Point3D(splineStart1ALT.X, splineStart1ALT.Y, splineStart1ALT.Z), 51.5, 32, true, true);

            Vector3 splineStart2 = Transform(new Vector3(414.02145f, -383.37317f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 splineStart2ALT = Transform(new Vector3(411.4233f, -381.87308f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(splineStart2.X, splineStart2.Y, splineStart2.Z), new Point3D(splineStart2ALT.X, splineStart2ALT.Y, splineStart2ALT.Z), 52, 32, true, true);

            Vector3 splineStart3 = Transform(new Vector3(411.4234f, -381.8732f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 splineStart3ALT = Transform(new Vector3(395.40216f, -372.62292f, -114.500435f), upperHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(splineStart3.X, splineStart3.Y, splineStart3.Z), new Point3D(splineStart3ALT.X, splineStart3ALT.Y, splineStart3ALT.Z), 52, 32, true, true);

            splineGroup.Children.Add(new GeometryModel3D(builder.ToMesh(true), materialDic["UpperHingeBase"]));

            modelGroup.Children.Add(upperGroup);
            modelGroup.Children.Add(topPlateGroup);
            modelGroup.Children.Add(splineGroup);

            return (modelGroup, upperGroup, topPlateGroup, splineGroup);
        }

        /// <summary>
        /// Builds the lower support directly at the hinge point given, without Transform: a flange
        /// at the base, a post from z 27 up to hinge.Z, a sphere at the hinge and six bolt marks.
        /// Only the lower group gets content, and the tuple returns (assembly, empty upper group,
        /// lower group, new empty group).
        /// </summary>
        private static (Model3DGroup, Model3DGroup, Model3DGroup, Model3DGroup) InitLowerJointBaseBall(
        Dictionary<string, System.Windows.Media.Media3D.Material> materialDic,
        Vector3 hinge)
        {
            Model3DGroup supportGroup = new Model3DGroup();
            Model3DGroup upperSupportGroup = new Model3DGroup();
            Model3DGroup lowerSupportGroup = new Model3DGroup();

            float hingeModelX = hinge.X;
            float hingeModelY = hinge.Y;

            MeshBuilder actuatorBuilder = new MeshBuilder();
            // 15 and 27 sit where InitUpperJointBaseBall passes the plate bottom and top Z, so
            // this flange spans z 15..27; 27 is also where the post and bolt marks start.
            MeshBuilderHelper.AddAnnularPlate(
                actuatorBuilder,
                new Point3D(hingeModelX, hingeModelY, 0),
                65,
                22,
                15,
                27,
                96);
            lowerSupportGroup.Children.Add(new GeometryModel3D(actuatorBuilder.ToMesh(true), materialDic["ActuatorBase"]));

            MeshBuilder motorBuilder = new MeshBuilder();
            // The post and the sphere at its top share one builder, so they form one mesh in the
            // "Motor" material.
            motorBuilder.AddCylinder(
                new Point3D(hingeModelX, hingeModelY, 27),
                new Point3D(hingeModelX, hingeModelY, hinge.Z),
                22,
                32,
                true,
                true);
            motorBuilder.AddSphere(
                new Point3D(hingeModelX, hingeModelY, hinge.Z),
                22,
                32,
                32);
            lowerSupportGroup.Children.Add(new GeometryModel3D(motorBuilder.ToMesh(true), materialDic["Motor"]));

            MeshBuilder holeBuilder = new MeshBuilder();
            // Bolt marks lie on the flange top, on the LowerJointBoltCircle radius.
            AddJointBoltHoles(holeBuilder, hingeModelX, hingeModelY, 27f, LowerJointBoltCircle);
            lowerSupportGroup.Children.Add(new GeometryModel3D(holeBuilder.ToMesh(true), materialDic["JointHole"]));

            supportGroup.Children.Add(lowerSupportGroup);

            // The upper variant swaps the empty and filled groups in its tuple, so in both the
            // third item is the one with geometry.
            return (supportGroup, upperSupportGroup, lowerSupportGroup, new Model3DGroup());
        }

        /// <summary>
        /// Builds a support hanging from the upper plate: a flange whose top uses the same height
        /// formula InitUpperJointBase gives its plate, a post down to the hinge and a sphere at the
        /// hinge.
        /// </summary>
        private static (Model3DGroup, Model3DGroup, Model3DGroup, Model3DGroup) InitUpperJointBaseBall(
        Dictionary<string, System.Windows.Media.Media3D.Material> materialDic,
        Vector3 hinge,
        float neckHeight)
        {
            Model3DGroup supportGroup = new Model3DGroup();
            Model3DGroup upperSupportGroup = new Model3DGroup();
            Model3DGroup lowerSupportGroup = new Model3DGroup();

            float hingeModelX = hinge.X;
            float hingeModelY = hinge.Y;
            float upperPlateTopModelZ = UpperPlateFaceModelZ + neckHeight;
            // The flange takes JointFlangeThickness below the plate top; with a top at 100 and a
            // thickness of 12, the bottom is 88.
            float upperPlateBottomModelZ = upperPlateTopModelZ - JointFlangeThickness;
            float hingeModelZ = hinge.Z;

            MeshBuilder builder = new MeshBuilder();

            MeshBuilderHelper.AddAnnularPlate(
                builder,
                new Point3D(hingeModelX, hingeModelY, 0),
                45,
                22,
                upperPlateBottomModelZ,
                upperPlateTopModelZ,
                96);

            upperSupportGroup.Children.Add(new GeometryModel3D(builder.ToMesh(true), materialDic["ActuatorBase"]));

            MeshBuilder actuatorBuilder = new MeshBuilder();
            // The post is drawn only when the flange bottom is more than 0.5 above the hinge, so a
            // hinge at or above the flange gets just the sphere and no zero-length or inverted
            // cylinder.
            if (upperPlateBottomModelZ - hingeModelZ > 0.5f)
            {
                actuatorBuilder.AddCylinder(
                    new Point3D(hingeModelX, hingeModelY, hingeModelZ),
                    new Point3D(hingeModelX, hingeModelY, upperPlateBottomModelZ),
                    22,
                    32,
                    true,
                    true);
            }
            actuatorBuilder.AddSphere(new Point3D(hingeModelX, hingeModelY, hinge.Z), 22, 32, 32);
            upperSupportGroup.Children.Add(new GeometryModel3D(actuatorBuilder.ToMesh(true), materialDic["Motor"]));

            MeshBuilder holeBuilder = new MeshBuilder();
            // Bolt marks sit on the flange underside, on UpperJointBoltCircle.
            AddJointBoltHoles(holeBuilder, hingeModelX, hingeModelY, upperPlateBottomModelZ, UpperJointBoltCircle);
            upperSupportGroup.Children.Add(new GeometryModel3D(holeBuilder.ToMesh(true), materialDic["JointHole"]));

            supportGroup.Children.Add(upperSupportGroup);

            return (supportGroup, lowerSupportGroup, upperSupportGroup, new Model3DGroup());
        }

        /// <summary>
        /// Builds a pin of fixed length 95 centred on the hinge, pointing from holePoint1 to
        /// holePoint2; only that vector's direction is used. Coinciding holes (squared distance
        /// below 1e-6) fall back to the Y axis. Example: hinge (0,0,0) with holes (0,0,0) and
        /// (0,10,0) gives a pin from (0,-47.5,0) to (0,47.5,0).
        /// </summary>
        private static GeometryModel3D InitJointPin(
            Dictionary<string, System.Windows.Media.Media3D.Material> materialDic,
            Vector3 hinge,
            Vector3 holePoint1,
            Vector3 holePoint2)
        {
            Vector3 pinAxis = holePoint2 - holePoint1;
            if (pinAxis.LengthSquared() < 0.000001f)
            {
                pinAxis = new Vector3(0f, 1f, 0f);
            }

            pinAxis = Vector3.Normalize(pinAxis);
            float pinHalfLength = 47.5f;
            MeshBuilder builder = new MeshBuilder();
            builder.AddCylinder(
                new Point3D(hinge.X - pinAxis.X * pinHalfLength, hinge.Y - pinAxis.Y * pinHalfLength, hinge.Z - pinAxis.Z * pinHalfLength),
                new Point3D(hinge.X + pinAxis.X * pinHalfLength, hinge.Y + pinAxis.Y * pinHalfLength, hinge.Z + pinAxis.Z * pinHalfLength),
                8,
                32,
                true,
                true);
            return new GeometryModel3D(builder.ToMesh(true), materialDic["JointPin"]);
        }

        /// <summary>
        /// Adds six thin discs, 0.8 thick and centred on z, spaced 60 degrees apart on a circle of
        /// circleRadius around (cx, cy); i = 0 sits at (cx + r, cy) and i = 1 at (cx + 0.5r, cy +
        /// 0.866r).
        /// </summary>
        private static void AddJointBoltHoles(MeshBuilder builder, float cx, float cy, float z, float circleRadius)
        {
            for (int i = 0; i < 6; i++)
            {
                double angle = 2.0 * Math.PI * i / 6.0;
                float x = cx + (float)(circleRadius * Math.Cos(angle));
                float y = cy + (float)(circleRadius * Math.Sin(angle));
                builder.AddCylinder(
                    new Point3D(x, y, z - 0.4f),
                    new Point3D(x, y, z + 0.4f),
                    5,
                    32,
                    true,
                    true);
            }
        }

        /// <summary>
        /// Takes the profile edge p0 to p5 and sweeps it along the profile's unit normal by
        /// thickness to make a quad, then extrudes that quad by height. Returns null when height is
        /// near zero, which is why callers test the result.
        /// </summary>
        private static GeometryModel3D BuildNeck(
            Vector3 p0,
            Vector3 p5,
            Vector3 p1,
            Vector3 p2,
            Vector3[] profile,
            float thickness,
            float height,
            System.Windows.Media.Media3D.Material material)
        {
            if (MathF.Abs(height) < 0.0001f)
                return null!;

            // p3 and p4 are p0 and p5 moved thickness units along the profile's unit normal; a
            // negative thickness moves them the opposite way.
            Vector3 normal = Vector3.Normalize(NewellNormal(profile)) * thickness;
            Vector3 p4 = p5 + normal;
            Vector3 p3 = p0 + normal;
            Vector3 p6 = p0;
            // The quad's winding, and so the sign of worldNormal.Z, depends on profile orientation
            // and thickness sign. Example: height 10 with a quad normal of negative Z gives -10,
            // while the same quad wound the other way gives +10.
            Vector3 worldNormal = NewellNormal(new[] { p6, p5, p4, p3 });
            float extrusionDistance = worldNormal.Z >= 0
                ? height
                : -height;

            MeshGeometry3D geometry = MeshBuilderHelper.BuildExtrudedPolygon(
                new[] { p6, p5, p4, p3 }.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                extrusionDistance);

            return new GeometryModel3D(geometry, material);
        }

        /// <summary>
        /// Newell's method sums per-edge terms around the closed polygon, the last point wrapping
        /// to the first. The result follows the winding by the right-hand rule, has twice the
        /// polygon's area as its length, and is not normalised. Example: square
        /// (0,0,0),(1,0,0),(1,1,0),(0,1,0) gives (0,0,2). Collinear points give the zero vector.
        /// </summary>
        private static Vector3 NewellNormal(Vector3[] points)
        {
            Vector3 normal = Vector3.Zero;
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 current = points[i];
                Vector3 next = points[(i + 1) % points.Length];
                normal.X += (current.Y - next.Y) * (current.Z + next.Z);
                normal.Y += (current.Z - next.Z) * (current.X + next.X);
                normal.Z += (current.X - next.X) * (current.Y + next.Y);
            }
            return normal;
        }


        /// <summary>
        /// Builds the upper hinge shaft and its arm in one group, all in "UpperHingeShaft"
        /// material; it takes no neck height, so its Z comes only from UpperHingeModelZ and the
        /// fixed outline values.
        /// </summary>
        private static Model3DGroup InitUpperJointShaft(
        Dictionary<string, System.Windows.Media.Media3D.Material> materialDic,
        Vector2 upperHingeOffset,
        float rz,
        bool mirror,
        Vector2 mirrorAxis)
        {
            Model3DGroup modelGroup = new Model3DGroup();

            MeshBuilder builder = new MeshBuilder();
            // Three cylinders chained along one line at UpperHingeModelZ, each end point being the
            // next start: a stepped shaft with sizes 19.5, 22.5 and 33.5 over lengths of about 34,
            // 102.5 and 14.9.
            Vector3 splineStart1 = Transform(new Vector3(398.64966f, -374.49817f, UpperHingeModelZ), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 splineStart1ALT = Transform(new Vector3(428.09454f, -391.49796f, UpperHingeModelZ), upperHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(splineStart1.X, splineStart1.Y, splineStart1.Z), new Point3D(splineStart1ALT.X, splineStart1ALT.Y, splineStart1ALT.Z), 19.5, 32, true, true);

            Vector3 joint1solid2 = Transform(new Vector3(428.09454f, -391.49796f, UpperHingeModelZ), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 joint1solid2ALT = Transform(new Vector3(516.86194f, -442.7483f, UpperHingeModelZ), upperHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(joint1solid2.X, joint1solid2.Y, joint1solid2.Z), new Point3D(joint1solid2ALT.X, joint1solid2ALT.Y, joint1solid2ALT.Z), 22.5, 32, true, true);

            Vector3 splineStart3 = Transform(new Vector3(516.86194f, -442.7483f, UpperHingeModelZ), upperHingeOffset, rz, mirror, mirrorAxis);
            Vector3 splineStart3ALT = Transform(new Vector3(529.7469f, -450.18723f, UpperHingeModelZ), upperHingeOffset, rz, mirror, mirrorAxis);
            builder.AddCylinder(new Point3D(splineStart3.X, splineStart3.Y, splineStart3.Z), new Point3D(splineStart3ALT.X, splineStart3ALT.Y, splineStart3ALT.Z), 33.5, 32, true, true);

            // Ten-point arm outline: a straight top edge at z -81.149, then intermediate points
            // curving down to z -119.821, then a straight bottom edge at that height; the closing
            // edge joins the last point to the first.
            Vector3[] vertices =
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
            double offset = mirror ? -41 : 41;
            var meshGeometry = MeshBuilderHelper.BuildExtrudedPolygon(
                            [.. vertices.Select(v => new Point3D(v.X, v.Y, v.Z))],
                            offset);
            GeometryModel3D geometry = new GeometryModel3D(meshGeometry, materialDic["UpperHingeShaft"]);
            modelGroup.Children.Add(geometry);

            // The shaft cylinders are added as a separate model after the arm, sharing its
            // material.
            GeometryModel3D splineGeometry = new GeometryModel3D(builder.ToMesh(true), materialDic["UpperHingeShaft"]);
            modelGroup.Children.Add(splineGeometry);

            return modelGroup;
        }
    }
}
