/*
 * Builds static 3D models for one actuator assembly from fixed vertex coordinates: a stepped lower
 * joint shaft, an actuator base made of a gearbox block, a sealing cover and fork pieces, and a
 * motor cylinder. Every vertex passes through Transform with the same four placement arguments
 * (lowerHingeOffset, rz, mirror, mirrorAxis), so calls with different arguments yield positioned
 * copies of the same shapes. The meshes come from HelixToolkit's MeshBuilder (cylinders and quads)
 * or from MeshBuilderHelper.BuildExtrudedPolygon. Each model takes its material from the caller's
 * dictionary by a fixed key. The three methods share no state and need no call order; each returns
 * its models for the caller to place in a scene.
 */
using HelixToolkit.Wpf;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Numerics;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Material = System.Windows.Media.Media3D.Material;
using Transform3D = System.Windows.Media.Media3D.Transform3D;

namespace MotionHost.ThreeD
{
    public partial class SixDof3DView
    {
        /// <summary>
        /// Builds the lower joint shaft as a group of two models that both use the LowerHingeShaft
        /// material: a stepped shaft made of three cylinders placed end to end, and an extruded
        /// outline that starts where the widest cylinder ends. The placement arguments are applied
        /// to every vertex before meshing, so the geometry comes out already positioned and no
        /// Transform is set on the group.
        /// </summary>
        private static Model3DGroup InitLowerJointShaft(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset, float rz, bool mirror, Vector2 mirrorAxis)
        {
            var lowerJointShaftGroup = new Model3DGroup();

            // One builder collects all three cylinders, so they end up in a single mesh and a
            // single GeometryModel3D.
            var lowerJointShaftMeshBuilder = new MeshBuilder();

            {
                // Before Transform, the three segments run along Y at X≈125, Z≈82. The first goes
                // from -1208.43 to -1174.43 (34 long, size 20), the second on to -1071.93 (102.5
                // long, size 22.5), and the third on to -1041.09 (30.84 long, size 33.5). Each
                // segment starts at the previous segment's end point, so the shaft is continuous
                // and grows toward -1041.09.
                var point0 = Transform(new Vector3(125.000084f, -1208.43f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(124.99981f, -1174.43f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
                // After the end points come the cylinder size, 32 divisions around the axis, and
                // two trues that cap both ends, so each segment is a closed solid.
                lowerJointShaftMeshBuilder.AddCylinder(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    20, 32, true, true
                );
            }
            {
                var point0 = Transform(new Vector3(124.99981f, -1174.43f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(125.000145f, -1071.93f, 81.99987f), lowerHingeOffset, rz, mirror, mirrorAxis);
                lowerJointShaftMeshBuilder.AddCylinder(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    22.5, 32, true, true
                );
            }
            {
                // The widest segment ends at Y -1041.09, which is also the Y of the first outline
                // point below.
                var point0 = Transform(new Vector3(125.000145f, -1071.93f, 81.99987f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(124.99981f, -1041.09f, 81.99999f), lowerHingeOffset, rz, mirror, mirrorAxis);
                lowerJointShaftMeshBuilder.AddCylinder(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    33.5, 32, true, true
                );
            }

            // Ten outline points, transformed the same way as the cylinders. Points 0–1 and 8–9
            // are straight runs along Y (from -1041.09 to -975.431, then from -975.431 to
            // -1060.38). Points 2 to 7 curve between the two runs and reach Y -962.511 at index 4.
            Vector3[] lowerJointShaftModelPoints =
            {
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
            };
            // The signed value passed to BuildExtrudedPolygon follows mirror: 41 when unmirrored
            // and -41 when mirrored.
            int lowerJointShaftModelScale = mirror ? -41 : 41;
            // The two trailing 0.001 arguments are the same for every extruded part in this file.
            // The dictionary indexer throws KeyNotFoundException if LowerHingeShaft is missing.
            GeometryModel3D lowerJointShaftModel = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(
                    lowerJointShaftModelPoints.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(),
                    lowerJointShaftModelScale,
                    0.001,
                    0.001
                ),
                materialDic["LowerHingeShaft"]
            );
            lowerJointShaftGroup.Children.Add(lowerJointShaftModel);

            // ToMesh(true) returns a frozen mesh, which WPF treats as read-only from then on.
            MeshGeometry3D lowerJointShaftMesh = lowerJointShaftMeshBuilder.ToMesh(true);

            GeometryModel3D lowerJointShaft = new GeometryModel3D(
                lowerJointShaftMesh,
                materialDic["LowerHingeShaft"]
            );
            // Children in order: the extruded outline, then the cylinder shaft.
            lowerJointShaftGroup.Children.Add(lowerJointShaft);
            return lowerJointShaftGroup;
        }
        /// <summary>
        /// Builds the actuator base group from five models: a gearbox block, a sealing cover shell,
        /// a four-sided fork plate and two extruded fork outlines. The block-like parts are
        /// assembled from quads and then passed through MeshBuilderHelper.OrientOutward. Only the
        /// gearbox also gets texture coordinates. The method needs Gearbox, SealingCover and Fork
        /// entries in materialDic, or the indexer throws.
        /// </summary>
        private static Model3DGroup InitActuatorBase(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset, float rz, bool mirror, Vector2 mirrorAxis)
        {
            var actuatorBaseGroup = new Model3DGroup();
            
            // Each of the six blocks below adds one face of a box with eight corners. Each corner
            // appears in three faces. For example, (316.60745, -1173.3319, 209.13338) appears in
            // the first, third and sixth blocks.
            var gearboxMeshBuilder = new MeshBuilder();
            {
                // The first face spans Y -1173.33 to -897.17 before Transform.
                var point0 = Transform(new Vector3(316.60745f, -1173.3319f, 209.13338f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(166.32835f, -1173.33f, 308.20807f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(77.35109f, -897.16846f, 173.23991f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(227.63345f, -897.1686f, 74.16753f), lowerHingeOffset, rz, mirror, mirrorAxis);
                gearboxMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                // This is the opposite face. Each corner is the matching corner of the first face
                // moved by about (43.2, 46.0, 65.6), and that offset sets the box's thickness.
                var point0 = Transform(new Vector3(359.83536f, -1127.36f, 274.70404f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(209.55269f, -1127.3596f, 373.77692f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(120.575714f, -851.19727f, 238.80699f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(270.8574f, -851.19714f, 139.73495f), lowerHingeOffset, rz, mirror, mirrorAxis);
                gearboxMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                // The other four blocks are side faces, each joining one edge of the first face to
                // the matching edge of the opposite face. This one joins the two edges at
                // Y≈-1173.33 and -1127.36.
                var point0 = Transform(new Vector3(359.83536f, -1127.36f, 274.70404f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(209.55269f, -1127.3596f, 373.77692f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(166.32835f, -1173.33f, 308.20807f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(316.60745f, -1173.3319f, 209.13338f), lowerHingeOffset, rz, mirror, mirrorAxis);
                gearboxMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                // Side face through the edge running from (166.33, -1173.33, 308.21) to (77.35,
                // -897.17, 173.24) and its offset copy.
                var point0 = Transform(new Vector3(166.32835f, -1173.33f, 308.20807f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(77.35109f, -897.16846f, 173.23991f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(120.575714f, -851.19727f, 238.80699f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(209.55269f, -1127.3596f, 373.77692f), lowerHingeOffset, rz, mirror, mirrorAxis);
                gearboxMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                // End face across the edges at Y≈-897.17 and -851.20.
                var point0 = Transform(new Vector3(77.35109f, -897.16846f, 173.23991f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(227.63345f, -897.1686f, 74.16753f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(270.8574f, -851.19714f, 139.73495f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(120.575714f, -851.19727f, 238.80699f), lowerHingeOffset, rz, mirror, mirrorAxis);
                gearboxMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                // The last side face, through the edges that start at (316.61, -1173.33, 209.13)
                // and (359.84, -1127.36, 274.70), closes the box.
                var point0 = Transform(new Vector3(316.60745f, -1173.3319f, 209.13338f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(227.63345f, -897.1686f, 74.16753f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(270.8574f, -851.19714f, 139.73495f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(359.83536f, -1127.36f, 274.70404f), lowerHingeOffset, rz, mirror, mirrorAxis);
                gearboxMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }

            // Unlike the cylinder meshes, this mesh is built unfrozen and passed to OrientOutward.
            // The model uses the mesh that OrientOutward returns, not the builder's output.
            MeshGeometry3D gearboxMesh = MeshBuilderHelper.OrientOutward(gearboxMeshBuilder.ToMesh(false));

            // FindUpAxis is computed from the oriented mesh and passed to
            // AssignFrostedTextureCoordinates, and the mesh that call returns is the one the model
            // renders. The gearbox is the only part in this file that goes through these two
            // helpers.
            GeometryModel3D gearboxModel = new GeometryModel3D(
                AssignFrostedTextureCoordinates(gearboxMesh, FindUpAxis(gearboxMesh)),
                materialDic["Gearbox"]
            );
            actuatorBaseGroup.Children.Add(gearboxModel);

            // Five quads over eight corners: a face at Y -835.305 to -930.236 and four sides. No
            // quad joins the four corners at Y -855.512 and -950.44, so the mesh is a shell that
            // is open on that side.
            var sealingCoverMeshBuilder = new MeshBuilder();
            {
                // Corners of the face that is added. The corners at Y -855.512 and -950.44 are
                // these points moved by about (-19.0, -20.2, -28.8). For example, (262.0265,
                // -835.305, 189.92929) becomes (243.02649, -855.512, 161.10829).
                var point0 = Transform(new Vector3(262.0265f, -835.305f, 189.92929f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(292.61282f, -930.236f, 236.3252f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(200.77344f, -930.236f, 296.86862f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(170.1875f, -835.305f, 250.47333f), lowerHingeOffset, rz, mirror, mirrorAxis);
                sealingCoverMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                var point0 = Transform(new Vector3(243.02649f, -855.512f, 161.10829f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(273.6126f, -950.4433f, 207.50386f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(292.61282f, -930.236f, 236.3252f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(262.0265f, -835.305f, 189.92929f), lowerHingeOffset, rz, mirror, mirrorAxis);
                sealingCoverMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                var point0 = Transform(new Vector3(273.6126f, -950.4433f, 207.50386f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(181.77338f, -950.44257f, 268.0475f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(200.77344f, -930.236f, 296.86862f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(292.61282f, -930.236f, 236.3252f), lowerHingeOffset, rz, mirror, mirrorAxis);
                sealingCoverMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                var point0 = Transform(new Vector3(181.77338f, -950.44257f, 268.0475f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(151.1875f, -855.512f, 221.65231f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(170.1875f, -835.305f, 250.47333f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(200.77344f, -930.236f, 296.86862f), lowerHingeOffset, rz, mirror, mirrorAxis);
                sealingCoverMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }
            {
                var point0 = Transform(new Vector3(243.02649f, -855.512f, 161.10829f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(151.1875f, -855.512f, 221.65231f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(170.1875f, -835.305f, 250.47333f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(262.0265f, -835.305f, 189.92929f), lowerHingeOffset, rz, mirror, mirrorAxis);
                sealingCoverMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z)
                );
            }

            // Oriented the same way as the gearbox.
            MeshGeometry3D sealingCoverMesh = MeshBuilderHelper.OrientOutward(sealingCoverMeshBuilder.ToMesh(false));

            // Uses the oriented mesh directly and skips the texture-coordinate step applied to the
            // gearbox.
            GeometryModel3D sealingCoverModel = new GeometryModel3D(
                sealingCoverMesh,
                materialDic["SealingCover"]
            );
            actuatorBaseGroup.Children.Add(sealingCoverModel);

            // The fork plate uses two parallel quads. point4–7 are point0–3 moved by about (-9.5,
            // -10.1, -14.4), for example 123.24→113.74 in X, which gives a slab of even thickness.
            // Each of the two quads is a parallelogram: the 0→1 and 3→2 edges both step about
            // (125.2, 0, -82.6).
            var forkMeshBuilder = new MeshBuilder();
            {
                var point0 = Transform(new Vector3(123.241165f, -1000.7295f, 215.59653f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(248.47539f, -1000.73f, 133.03607f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point2 = Transform(new Vector3(215.10925f, -897.1691f, 82.422745f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point3 = Transform(new Vector3(89.87422f, -897.16895f, 164.98221f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point4 = Transform(new Vector3(113.74089f, -1010.83f, 201.18576f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point5 = Transform(new Vector3(238.97496f, -1010.83044f, 118.62439f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point6 = Transform(new Vector3(205.60925f, -907.272f, 68.01223f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point7 = Transform(new Vector3(80.37394f, -907.272f, 150.57199f), lowerHingeOffset, rz, mirror, mirrorAxis);
                // Five faces are added: the point4–7 face first, then four sides. No quad uses
                // point0–3 alone, so the slab is open on that face.
                forkMeshBuilder.AddQuad(
                    new Point3D(point4.X, point4.Y, point4.Z),
                    new Point3D(point5.X, point5.Y, point5.Z),
                    new Point3D(point6.X, point6.Y, point6.Z),
                    new Point3D(point7.X, point7.Y, point7.Z)
                );
                // Each side quad pairs one edge of the point0–3 face with the same edge of the
                // point4–7 face. The four sides take the edges 0-1, 1-2, 2-3 and 3-0 in turn.
                forkMeshBuilder.AddQuad(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point5.X, point5.Y, point5.Z),
                    new Point3D(point4.X, point4.Y, point4.Z)
                );
                forkMeshBuilder.AddQuad(
                    new Point3D(point1.X, point1.Y, point1.Z),
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point6.X, point6.Y, point6.Z),
                    new Point3D(point5.X, point5.Y, point5.Z)
                );
                forkMeshBuilder.AddQuad(
                    new Point3D(point2.X, point2.Y, point2.Z),
                    new Point3D(point3.X, point3.Y, point3.Z),
                    new Point3D(point7.X, point7.Y, point7.Z),
                    new Point3D(point6.X, point6.Y, point6.Z)
                );
                forkMeshBuilder.AddQuad(
                    new Point3D(point3.X, point3.Y, point3.Z),
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point4.X, point4.Y, point4.Z),
                    new Point3D(point7.X, point7.Y, point7.Z)
                );
            }

            MeshGeometry3D forkMesh = MeshBuilderHelper.OrientOutward(forkMeshBuilder.ToMesh(false));

            // Holds the plate. The two extruded outlines below use the same Fork material and are
            // added after it.
            GeometryModel3D forkBackModel = new GeometryModel3D(
                forkMesh,
                materialDic["Fork"]
            );
            actuatorBaseGroup.Children.Add(forkBackModel);

            // Seventeen outline points. Straight runs at each end (indices 0–2 and 14–16) frame a
            // curve that reaches its lowest Y, -1030.93, at index 4.
            Vector3[] forkModelPoints =
            {
                Transform(new Vector3(136.284f, -983.199f, 183.601f), lowerHingeOffset, rz, mirror, mirrorAxis),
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
                Transform(new Vector3(116.82f, -922.788f, 154.077f), lowerHingeOffset, rz, mirror, mirrorAxis),
            };
            // Same sign rule as the shaft outline, with magnitude 20.
            int forkModelScale = mirror ? -20 : 20;
            GeometryModel3D forkModel = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(
                    forkModelPoints.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(), forkModelScale, 0.001, 0.001
                ),
                materialDic["Fork"]
            );
            actuatorBaseGroup.Children.Add(forkModel);
            // This outline is the fork outline moved by about (77.6, 0, -51.2) and listed in
            // reverse order. Its first point, (194.466, -922.788, 102.889), equals the fork's last
            // point, (116.82, -922.788, 154.077), plus that shift. Its Y values run -922.788 …
            // -1030.93 … -983.199, which is the fork's sequence backwards.
            Vector3[] frontForkModelPoints =
            {
                Transform(new Vector3(194.466f, -922.788f, 102.889f), lowerHingeOffset, rz, mirror, mirrorAxis),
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
                Transform(new Vector3(213.93f, -983.199f, 132.414f), lowerHingeOffset, rz, mirror, mirrorAxis),
            };
            // The same signed value as forkModelScale in both mirror states.
            int frontForkModelScale = mirror ? -20 : 20;
            GeometryModel3D frontForkModel = new GeometryModel3D(
                MeshBuilderHelper.BuildExtrudedPolygon(
                    frontForkModelPoints.Select(v => new Point3D(v.X, v.Y, v.Z)).ToArray(), frontForkModelScale, 0.001, 0.001
                ),
                materialDic["Fork"]
            );
            actuatorBaseGroup.Children.Add(frontForkModel);
            
            // Children in order: gearbox, sealing cover, fork plate, fork outline, front fork
            // outline.
            return actuatorBaseGroup;
        }
        /// <summary>
        /// Builds the motor as one capped cylinder and returns the GeometryModel3D itself rather
        /// than a group. The method needs a Motor entry in materialDic.
        /// </summary>
        private static GeometryModel3D InitMotor(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset, float rz, bool mirror, Vector2 mirrorAxis)
        {
            var motorMeshBuilder = new MeshBuilder();

            {
                // Before Transform, the axis runs from (254.26, -1039.21, 278.07) to (376.90,
                // -908.79, 464.11). That is a difference of about (122.6, 130.4, 186.0), or about
                // 258 in length. Unlike the shaft, which runs along Y, this axis is tilted off
                // every coordinate axis.
                var point0 = Transform(new Vector3(254.2568f, -1039.2101f, 278.07236f), lowerHingeOffset, rz, mirror, mirrorAxis);
                var point1 = Transform(new Vector3(376.902f, -908.7859f, 464.1105f), lowerHingeOffset, rz, mirror, mirrorAxis);
                // Size 80 with 32 divisions and both ends capped, the same division count as the
                // shaft segments.
                motorMeshBuilder.AddCylinder(
                    new Point3D(point0.X, point0.Y, point0.Z),
                    new Point3D(point1.X, point1.Y, point1.Z),
                    80, 32, true, true
                );
            }
            
            // Frozen like the shaft mesh and, like it, not passed through OrientOutward.
            MeshGeometry3D motorMesh = motorMeshBuilder.ToMesh(true);

            return new GeometryModel3D(
                motorMesh,
                materialDic["Motor"]
            );
        }
    }
}
