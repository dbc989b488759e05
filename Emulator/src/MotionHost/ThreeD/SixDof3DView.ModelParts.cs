/*
 * Procedurally shades two kinds of bitmap textures and builds the 3D models of the motion
 * platform: the axis arrows, the turntable and six actuator legs. A square gradient texture is
 * tiled over world X/Z coordinates, and a 2:1 atlas shades top faces in its left half and side
 * faces in its right half; the coordinate helpers map mesh vertices into one or the other.
 * InitActuators derives all six legs from one hard-coded reference leg. Even indices are rotated
 * by 0°, 120° or 240°, and odd indices are mirrored across a fixed axis. It then picks shaft or
 * ball-joint parts from JointBase and scales leg parts about their own hinge by _legScale. Models
 * go into _ra, and text labels are added directly to _mainModelVisual3D, so that visual must exist
 * before InitAxisGroup or InitActuators runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Xml.Linq;
using HelixToolkit.Wpf;
using MathNet.Numerics;

using WinMediaBrush = System.Windows.Media.Brush;
using WinMediaColor = System.Windows.Media.Color;
using WinMediaImageBrush = System.Windows.Media.ImageBrush;

namespace MotionHost.ThreeD
{
    /// <summary>
    /// SixDof3DView.xaml 的互動邏輯
    /// </summary>
    public partial class SixDof3DView : UserControl
    {
        // 以 2:1 紋理嵌入真實空間亮化的面或正方形主題貼圖。
        private static ImageBrush CreateFaceLightingBrush(
            WinMediaColor baseColor,
            int width = 512, int height = 256, float edgeBand = 0.12f)
        {
            // Stretch.Fill spreads the atlas over the whole 0–1 UV square, so coordinates from
            // AssignFrostedTextureCoordinates map straight onto pixels: u below 0.5 samples the
            // top-face half, u above 0.5 the side-face half.
            var brush = new ImageBrush(CreateFaceLightingTexture(
                baseColor, width, height, edgeBand))
            { Stretch = Stretch.Fill };
            // Once frozen, the brush is immutable and can be shared by many models; any change
            // later needs a new brush.
            brush.Freeze();
            return brush;
        }

        // 用全局坐標的線性比例圖，沿需要的角度套在一般幾何。
        private static ImageBrush CreateGlobalGradientBrush(
            System.Windows.Media.Color baseColor)
        {
            // Rounds and clamps each channel to 0–255, so a shade above 1 plus noise saturates
            // instead of wrapping when cast to byte.
            static byte ClampByte(float v) => (byte)Math.Clamp((int)MathF.Round(v), 0, 255);
            const int texSize = 256;
            // A fixed seed gives the same noise on every call, so every brush built here looks
            // identical.
            var rnd = new Random(31249);
            var pixels = new byte[texSize * texSize * 4];
            for (int v = 0; v < texSize; v++)
            {
                float yt = v / (texSize - 1f);
                for (int u = 0; u < texSize; u++)
                {
                    float xt = u / (texSize - 1f);
                    // A base ramp brightens downward and darkens slightly to the right: top-left
                    // (0,0) gives 0.82, bottom-left gives 1.00, bottom-right gives 0.95.
                    float shade = 0.82f + 0.18f * yt - 0.05f * xt;
                    // A soft diagonal highlight peaks where (xt + yt) / 2 = 0.45 and has width
                    // 0.22. For example, xt = yt = 0.45 gives e = 0 and adds the full 0.03.
                    float e = (0.45f - (0.5f * xt + 0.5f * yt)) / 0.22f;
                    shade += 0.03f * MathF.Exp(-e * e);
                    // The same noise value, within ±0.9 levels, is added to all three channels, so
                    // it varies brightness without tinting.
                    float noise = (float)(rnd.NextDouble() * 2 - 1) * 0.9f;
                    int i = (v * texSize + u) * 4;
                    // Bytes are written in Bgra32 order (blue, green, red, alpha), with alpha 255
                    // for a fully opaque texel.
                    pixels[i] = ClampByte(baseColor.B * shade + noise);
                    pixels[i + 1] = ClampByte(baseColor.G * shade + noise);
                    pixels[i + 2] = ClampByte(baseColor.R * shade + noise);
                    pixels[i + 3] = 255;
                }
            }
            // The stride is texSize * 4 bytes per row, matching the four bytes written per pixel
            // above.
            BitmapSource tex = BitmapSource.Create(texSize, texSize, 96, 96,
                PixelFormats.Bgra32, null, pixels, texSize * 4);
            tex.Freeze();
            // TileMode.Tile repeats the pattern, which matters because world coordinates beyond
            // ±2000 give UVs outside 0–1.
            var brush = new ImageBrush(tex)
            { Stretch = Stretch.Fill, TileMode = TileMode.Tile };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Derives UVs from world X and Z only, ignoring the mesh's own bounds, so every mesh
        /// mapped this way samples one shared gradient laid across the scene.
        /// </summary>
        private static MeshGeometry3D AssignGlobalGradientCoordinates(MeshGeometry3D mesh)
        {
            const double worldSpan = 4000;
            // A frozen mesh cannot be edited, so a copy is made; callers must use the returned
            // mesh, not the one they passed in.
            if (mesh.IsFrozen)
            {
                mesh = mesh.Clone();
            }
            var uv = new PointCollection(mesh.Positions.Count);
            foreach (var p in mesh.Positions)
            {
                // 4000 units span one texture width, centred on the origin. For example, X =
                // -2000, Z = 1000 gives UV (0.0, 0.75).
                uv.Add(new Point(0.5 + p.X / worldSpan, 0.5 + p.Z / worldSpan));
            }

            mesh.TextureCoordinates = uv;
            // The result is frozen, so calling this again on the returned mesh clones it again.
            mesh.Freeze();
            return mesh;
        }

        // 在紋理寬度一半處重置深淺：左半是水平（頂面），右半是垂直（側面）。
        private static BitmapSource CreateFaceLightingTexture(
            WinMediaColor baseColor, int width, int height, float edgeBand = 0.12f)
        {
            static byte ClampByte(float v) => (byte)Math.Clamp((int)MathF.Round(v), 0, 255);
            static float Smoothstep(float t) => t * t * (3f - 2f * t);
            // For the default width 512, half is 256: columns 0–255 hold top-face shading and
            // 256–511 hold side-face shading.
            int half = width / 2;
            var rnd = new Random(31249);
            var pixels = new byte[width * height * 4];
            for (int v = 0; v < height; v++)
            {
                float yt = v / (height - 1f);
                for (int u = 0; u < width; u++)
                {
                    float shade;
                    if (u < half)
                    {
                        // xt restarts within the left half, running from 0 at u = 0 to 1 at u =
                        // half - 1. This keeps the top-face pattern independent of the side half.
                        float xt = u / (half - 1f);
                        float w = 0.55f * xt + 0.45f * yt;
                        // The top-face shade falls from 0.99 to 0.86 along the weighted diagonal
                        // w.
                        shade = 0.99f - 0.13f * w;
                        float e = (w - 0.24f) / 0.16f;
                        // A 0.05 bump centred at w = 0.24 is added. At w = 0.24 the shade is 0.99
                        // - 0.0312 + 0.05 ≈ 1.009, and ClampByte absorbs the overshoot.
                        shade += 0.05f * MathF.Exp(-e * e);
                    }
                    else
                    {
                        // The side half varies only vertically, from 0.80 on the top row to 0.98
                        // on the bottom row.
                        shade = 0.8f + 0.18f * yt;
                        float edgeStart = 1f - edgeBand;
                        // The bottom edgeBand fraction is brightened by up to 0.08 along a
                        // smoothstep curve. With the default 0.12, edgeStart is 0.88, and yt =
                        // 0.94 gives t = 0.5, so 0.04 is added. An edgeBand of 0 never enters this
                        // branch, so no division by zero occurs.
                        if (yt > edgeStart)
                        {
                            shade += 0.08f * Smoothstep((yt - edgeStart) / edgeBand);
                        }
                    }
                    // Noise here is slightly stronger than in the global gradient, at ±1.3 levels
                    // per pixel.
                    float noise = (float)(rnd.NextDouble() * 2 - 1) * 1.3f;
                    int i = (v * width + u) * 4;
                    pixels[i] = ClampByte(baseColor.B * shade + noise);
                    pixels[i + 1] = ClampByte(baseColor.G * shade + noise);
                    pixels[i + 2] = ClampByte(baseColor.R * shade + noise);
                    pixels[i + 3] = 255;
                }
            }
            BitmapSource tex = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Bgra32, null, pixels, width * 4);
            tex.Freeze();
            return tex;
        }

        /// <summary>
        /// Walks the model tree recursively. Each unfrozen mesh model whose material is not in
        /// FaceAtlasMaterials gets world gradient coordinates, so atlas-textured parts keep their
        /// per-face mapping. Frozen models are skipped because their Geometry cannot be reassigned,
        /// and model types other than meshes and groups are ignored.
        /// </summary>
        private static void AssignGradientTextureCoordinates(Model3D model)
        {
            if (model is GeometryModel3D gm && gm.Geometry is MeshGeometry3D mesh)
            {
                // A model with no material still counts as non-atlas and is remapped.
                if (!gm.IsFrozen
                    && (gm.Material is null || !FaceAtlasMaterials.Contains(gm.Material)))
                {
                    gm.Geometry = AssignGlobalGradientCoordinates(mesh);
                }
            }
            else if (model is Model3DGroup group)
            {
                foreach (var child in group.Children)
                {
                    AssignGradientTextureCoordinates(child);
                }
            }
        }

        /// <summary>
        /// 以幾何中該軸匯出 MeshGeometry3D 的 TextureCoordinates。
        /// </summary>
        private static MeshGeometry3D AssignFrostedTextureCoordinates(MeshGeometry3D mesh, Vector3D? up = null)
        {
            if (mesh.IsFrozen)
            {
                mesh = mesh.Clone();
            }

            var pos = mesh.Positions;
            var idx = mesh.TriangleIndices;
            // The mesh bounds supply the min and size for each axis, used by Normalize in the
            // projections below.
            var bb = (mesh as Geometry3D).Bounds;
            var coords = new PointCollection(pos.Count);
            // Pre-filling allows indexed assignment per triangle. Vertices that no triangle
            // references keep the value (0,0).
            for (int i = 0; i < pos.Count; i++) coords.Add(default);

            // Without an explicit up vector, +Z is used, and heights along it are not measured;
            // vertical placement then comes from Z bounds instead.
            var axis = up ?? new Vector3D(0, 0, 1);
            axis.Normalize();
            double minHeight = double.MaxValue, maxHeight = double.MinValue;
            if (up is not null)
            {
                foreach (var p in pos)
                {
                    double height = Vector3D.DotProduct((Vector3D)p, axis);
                    minHeight = Math.Min(minHeight, height);
                    maxHeight = Math.Max(maxHeight, height);
                }
            }

            // Stepping by three reads each complete triangle. A trailing incomplete set of indices
            // is ignored.
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                var normal = Vector3D.CrossProduct(pos[b] - pos[a], pos[c] - pos[a]);
                double ax = Math.Abs(normal.X), ay = Math.Abs(normal.Y), az = Math.Abs(normal.Z);
                // 法線不朝上方者視為側面
                bool side = up is null
                    ? (az < ax || az < ay)
                    : Math.Abs(Vector3D.DotProduct(normal, axis)) / normal.Length < 0.9;
                // A side whose normal leans mostly along X runs along Y, so its u comes from Y;
                // otherwise u comes from X. For example, a normal of (1,0,0) uses Y.
                bool alongY = ax >= ay;

                Point Project(Point3D pt)
                {
                    if (!side)
                    {
                        return new Point(0.02 + 0.46 * Normalize(pt.X, bb.X, bb.SizeX),
                                         0.02 + 0.96 * Normalize(pt.Y, bb.Y, bb.SizeY));
                    }
                    else
                    {
                        double along = alongY ? Normalize(pt.Y, bb.Y, bb.SizeY)
                                              : Normalize(pt.X, bb.X, bb.SizeX);
                        double vertical = up is null
                            ? Normalize(pt.Z, bb.Z, bb.SizeZ)
                            : (Vector3D.DotProduct((Vector3D)pt, axis) - minHeight) / (maxHeight - minHeight);
                        return new Point(0.52 + 0.46 * along, 0.02 + 0.96 * vertical);
                    }
                }
                // A vertex shared by several triangles keeps only the projection of the last
                // triangle processed. Faces that need distinct top and side mappings therefore
                // need their own vertices.
                coords[a] = Project(pos[a]);
                coords[b] = Project(pos[b]);
                coords[c] = Project(pos[c]);
            }
            mesh.TextureCoordinates = coords;
            mesh.Freeze();
            return mesh;
        }

        /// <summary>在網格中找出 Z 分量最大的三角形法線，作為朝上的方向。</summary>
        private static Vector3D FindUpAxis(MeshGeometry3D mesh)
        {
            var axis = new Vector3D(0, 0, 1);
            double best = double.MinValue;
            var pos = mesh.Positions;
            var idx = mesh.TriangleIndices;
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                var n = Vector3D.CrossProduct(
                    pos[idx[i + 1]] - pos[idx[i]], pos[idx[i + 2]] - pos[idx[i]]);
                // Near-zero-area triangles are skipped so that Normalize is never applied to a
                // zero vector.
                if (n.LengthSquared < 1e-12) continue;
                n.Normalize();
                // Because the comparison is strict, the first normal found wins a tie. The
                // normal's direction follows the triangle's winding order.
                if (n.Z > best) { best = n.Z; axis = n; }
            }
            return axis;
        }

        /// <summary>
        /// Maps value into 0–1 relative to min and size, clamped. For example, 150 with min 100 and
        /// size 200 gives 0.25. A flat extent (size ≤ 1e-6) maps to the centre, 0.5.
        /// </summary>
        private static double Normalize(double value, double min, double size)
            => size > 1e-6 ? Math.Clamp((value - min) / size, 0, 1) : 0.5;

        private Model3D InitAxisGroup()
        {
            var group = new Model3DGroup();

            // 「X」軸：紅色
            var clrX = new SolidColorBrush(WinMediaColor.FromRgb(150, 75, 75));
            clrX.Freeze();
            var meshX = new MeshBuilder();
            // Each shaft starts at z = 82 and runs 350 units with diameter 8. A cone 40 long
            // starting at 320 puts the tip at 360, and the X and Y labels sit 40 beyond that tip.
            meshX.AddCylinder(new Point3D(0, 0, 82), new Point3D(350, 0, 82), 8, 4);
            meshX.AddCone(new Point3D(320, 0, 82), new Vector3D(1, 0, 0), 16, 0, 40, true, true, 8);
            var modelX = new GeometryModel3D(meshX.ToMesh(), MaterialHelper.CreateMaterial(clrX));
            group.Children.Add(modelX);

            // 「Y」軸：綠色
            var clrY = new SolidColorBrush(WinMediaColor.FromRgb(75, 150, 75));
            clrY.Freeze();
            var meshY = new MeshBuilder();
            meshY.AddCylinder(new Point3D(0, 0, 82), new Point3D(0, 350, 82), 8, 4);
            meshY.AddCone(new Point3D(0, 320, 82), new Vector3D(0, 1, 0), 16, 0, 40, true, true, 8);
            var modelY = new GeometryModel3D(meshY.ToMesh(), MaterialHelper.CreateMaterial(clrY));
            group.Children.Add(modelY);

            // 「Z」軸：藍色
            var clrZ = new SolidColorBrush(WinMediaColor.FromRgb(75, 75, 150));
            clrZ.Freeze();
            var meshZ = new MeshBuilder();
            // The Z shaft is lifted to run from 82 to 432, and its cone tip is at 442; its label
            // at 492 sits 50 beyond.
            meshZ.AddCylinder(new Point3D(0, 0, 82), new Point3D(0, 0, 432), 8, 4);
            meshZ.AddCone(new Point3D(0, 0, 402), new Vector3D(0, 0, 1), 16, 0, 40, true, true, 8);
            var modelZ = new GeometryModel3D(meshZ.ToMesh(), MaterialHelper.CreateMaterial(clrZ));
            group.Children.Add(modelZ);

            // LABEL：X / Y / Z 文字
            _labelX = new BillboardTextVisual3D
            {
                Text = "X",
                Position = new Point3D(400, 0, 82),
                Foreground = clrX,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent
            };
            // Labels go straight into _mainModelVisual3D rather than into the returned group. Any
            // scaling of the group therefore does not move them, which is why their positions are
            // rescaled separately below.
            _mainModelVisual3D.Children.Add(_labelX);

            _labelY = new BillboardTextVisual3D
            {
                Text = "Y",
                Position = new Point3D(0, 400, 82),
                Foreground = clrY,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent
            };
            _mainModelVisual3D.Children.Add(_labelY);

            _labelZ = new BillboardTextVisual3D
            {
                Text = "Z",
                Position = new Point3D(0, 0, 492),
                Foreground = clrZ,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent
            };
            _mainModelVisual3D.Children.Add(_labelZ);

            // 以 _modelScale 放大三軸與箭頭的圖形和標籤座標，才能與其他部位對齊。
            if (IsScaled(_modelScale))
            {
                // The group and all three labels are scaled by the same factor about the same
                // point, (0,0,LowerHingeModelZ), which keeps each label at the same place relative
                // to its arrow.
                var center = new Point3D(0, 0, LowerHingeModelZ);
                ScalePart(group, _modelScale, center);
                _labelX!.Position = ScalePointAbout(_labelX.Position, center, _modelScale);
                _labelY!.Position = ScalePointAbout(_labelY.Position, center, _modelScale);
                _labelZ!.Position = ScalePointAbout(_labelZ.Position, center, _modelScale);
            }

            return group;
        }

        private void InitTurntable(Dictionary<string, Material> materialDic)
        {
            var meshTurnTable = new MeshBuilder();
            var point1 = new Point3D(0, 0, 42.969);
            var point2 = new Point3D(0, 0, 143.119);
            // The two coaxial cylinders are merged into one mesh: diameter 573 from z 42.969 to
            // 143.119, then diameter 750 (integer 1500 / 2) from there up to 182.819.
            meshTurnTable.AddCylinder(point1, point2, 573, 64, true, true);
            point1 = new Point3D(0, 0, 143.119);
            point2 = new Point3D(0, 0, 182.819);
            meshTurnTable.AddCylinder(point1, point2, 1500 / 2, 64, true, true);
            // ToMesh(true) returns a frozen mesh, so AssignGlobalGradientCoordinates works on a
            // clone and its return value must be used.
            var meshGeometry3D = AssignGlobalGradientCoordinates(meshTurnTable.ToMesh(true));
            // Both turntable models are scaled by _modelScale about the same centre,
            // (0,0,UpperHingeModelZ), so they stay aligned with each other.
            _turntableModel = WrapScaled(
                new GeometryModel3D(meshGeometry3D, materialDic["Turntable"]),
                _modelScale, new Point3D(0, 0, UpperHingeModelZ));

            var meshTurnTablePoint = new MeshBuilder();
            // The marker is a 40-diameter cylinder on the +X side. It runs from z ≈ 167.2 to
            // 187.209, so it rises about 4.4 units above the turntable top at 182.819.
            point1 = new Point3D(681.63200703, 0, 167.2089902);
            point2 = new Point3D(681.63200703, 0, 187.209);

            meshTurnTablePoint.AddCylinder(point1, point2, 40, 32, true, true);

            // The marker mesh gets no texture coordinates. Both dictionary lookups throw if the
            // "Turntable" or "IndianRed" key is missing.
            meshGeometry3D = meshTurnTablePoint.ToMesh(true);
            _turntablePointModel = WrapScaled(
                new GeometryModel3D(meshGeometry3D, materialDic["IndianRed"]),
                _modelScale, new Point3D(0, 0, UpperHingeModelZ));
        }

        private void InitActuators(Dictionary<string, Material> materialDic)
        {
            var lowerHinge = new Vector2(StructureData.XSI[3], StructureData.YSI[3]);
            // Each offset is the difference between entry 3 of the structure data and the matching
            // hard-coded reference hinge in InitActuator. Adding it moves every reference point by
            // the same amount. For example, XMI[3] = 610 and YMI[3] = -490.747 give an upper
            // offset of (9.99854, 0).
            var upperHingeOffset = new Vector2(StructureData.XMI[3], StructureData.YMI[3]) - new Vector2(600.00146f, -490.747f);
            var lowerHingeOffset = lowerHinge - new Vector2(125.00037f, -995.92944f);

            // Fills entries 0–5 of _actuators, so that array needs at least six slots.
            for (int i = 0; i < 6; i++)
            {
                _actuators[i] = InitActuator(materialDic, lowerHingeOffset, upperHingeOffset, i);
            }
        }

        private Actuator InitActuator(Dictionary<string, Material> materialDic, Vector2 lowerHingeOffset, Vector2 upperHingeOffset, int index)
        {
            Actuator actuator = new Actuator();

            // Even indices are rotated by 0°, 120° or 240°. Odd indices keep a rotation of 0 and
            // are instead reflected across unit-length mirror axes pointing at about -30°, 90° and
            // 210°.
            float rotationAngleRad = index switch
            {
                0 => 0f * (float)Math.PI / 180f,
                2 => 120f * (float)Math.PI / 180f,
                4 => 240f * (float)Math.PI / 180f,
                _ => 0f,
            };
            bool reflective = index switch
            {
                1 or 3 or 5 => true,
                _ => false,
            };
            Vector2 mirrorAxis = index switch
            {
                1 => new Vector2(0.866f, -0.5f),
                3 => new Vector2(0f, 1f),
                5 => new Vector2(-0.866f, -0.5f),
                _ => Vector2.Zero,
            };
            // Every point uses the same angle, reflection flag and axis. Upper-plate points,
            // including both piston-rod centres, take upperHingeOffset; base points, including the
            // shell top, take lowerHingeOffset.
            actuator.UpperHinge = Transform(new Vector3(600.00146f, -490.747f, UpperHingeModelZ),
                upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);

            actuator.PistonRodBottomCenter = Transform(new Vector3(293.62524f, -816.591f, -579.2427f),
                upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);

            actuator.PistonRodTopCenter = Transform(new Vector3(557.2498f, -536.2146f, 737.68286f),
                upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);

            actuator.LowerHinge = Transform(new Vector3(125.00037f, -995.92944f, LowerHingeModelZ),
                lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);

            actuator.PistonRodShellTopCenter = Transform(new Vector3(521.62555f, -574.1034f, 683.6431f),
                lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);

            // Mirrored legs assign the two reference shaft points to Point1 and Point2 the other
            // way round from rotated legs. Code reading these pairs therefore sees them in swapped
            // order on odd indices.
            if (reflective)
            {
                actuator.UpperJointShaftAxisPoint1 = Transform(new Vector3(398.64966f, -374.49817f, UpperHingeModelZ),
                    upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);
                actuator.UpperJointShaftAxisPoint2 = Transform(new Vector3(529.7469f, -450.18723f, UpperHingeModelZ),
                    upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);

                actuator.LowerJointShaftAxisPoint1 = Transform(new Vector3(125.000084f, -1208.43f, 81.99999f),
                    lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
                actuator.LowerJointShaftAxisPoint2 = Transform(new Vector3(124.99981f, -1041.09f, 81.99999f),
                    lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            }
            else
            {
                actuator.UpperJointShaftAxisPoint2 = Transform(new Vector3(398.64966f, -374.49817f, UpperHingeModelZ),
                    upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);
                actuator.UpperJointShaftAxisPoint1 = Transform(new Vector3(529.7469f, -450.18723f, UpperHingeModelZ),
                    upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);

                actuator.LowerJointShaftAxisPoint2 = Transform(new Vector3(125.000084f, -1208.43f, 81.99999f),
                    lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
                actuator.LowerJointShaftAxisPoint1 = Transform(new Vector3(124.99981f, -1041.09f, 81.99999f),
                    lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            }

            actuator.UpperJointShaftHolePoint1 = Transform(new Vector3(592.5201f, -503.70435f, -100.48504f),
                upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            actuator.UpperJointShaftHolePoint2 = Transform(new Vector3(607.481f, -477.79202f, -128.51576f),
                upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);

            actuator.LowerJointShaftHolePoint1 = Transform(new Vector3(107.884056f, -995.9325f, 93.28271f),
                lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            actuator.LowerJointShaftHolePoint2 = Transform(new Vector3(142.11563f, -995.9318f, 70.71676f),
                lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            // The hole axis points from HolePoint2 to HolePoint1 and is left unnormalized, so its
            // length equals the distance between the two points.
            actuator.LowerJointShaftHoleAxis = actuator.LowerJointShaftHolePoint1 - actuator.LowerJointShaftHolePoint2;

            // 球接頭時不建立上下關節軸 (JointShaft)，改用關節銷 (JointPin)。
            bool ball = JointBase == JointBaseType.BallJoint;
            // When a part is not used, an empty group stands in for it, so the ScalePart calls and
            // the Models() enumeration below always receive a group.
            actuator.LowerJointShaft = ball ? new Model3DGroup()
                : InitLowerJointShaft(materialDic, lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            // Each pin is wrapped with _legScale about its own hinge, matching the scaling applied
            // to the other parts of that joint.
            actuator.LowerJointPin = ball
                ? WrapScaled(InitJointPin(materialDic, actuator.LowerHinge,
                    actuator.LowerJointShaftHolePoint1, actuator.LowerJointShaftHolePoint2),
                    _legScale, ToPoint(actuator.LowerHinge))
                : new Model3DGroup();

            actuator.ActuatorBase = InitActuatorBase(materialDic, lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            actuator.Motor = InitMotor(materialDic, lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            var motorPoint1 = Transform(new Vector3(254.2568f, -1039.2101f, 278.07236f),
                lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            var motorPoint2 = Transform(new Vector3(376.902f, -908.7859f, 464.1105f),
                lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            // The motor points are plain vectors, so they are scaled by hand about the lower
            // hinge. A point 100 units from the hinge with _legScale 1.2 ends up 120 units away in
            // the same direction.
            actuator.MotorPoint1 = actuator.LowerHinge + (motorPoint1 - actuator.LowerHinge) * _legScale;
            actuator.MotorPoint2 = actuator.LowerHinge + (motorPoint2 - actuator.LowerHinge) * _legScale;
            actuator.ActuatorShell = InitActuatorShell(materialDic, lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            actuator.UpperFork = InitUpperFork(materialDic, upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            actuator.UpperJointShaft = ball ? new Model3DGroup()
                : InitUpperJointShaft(materialDic, upperHingeOffset, rotationAngleRad, reflective, mirrorAxis);
            actuator.UpperJointPin = ball
                ? WrapScaled(InitJointPin(materialDic, actuator.UpperHinge,
                    actuator.UpperJointShaftHolePoint1, actuator.UpperJointShaftHolePoint2),
                    _legScale, ToPoint(actuator.UpperHinge))
                : new Model3DGroup();
            bool adaptive = AdaptiveModel == AdaptiveModelMode.LengthsAndParts;
            // kneeShift is non-zero only in LengthsAndParts mode; it is computed from the upper
            // hinge Z and a neck height raised by UpperTableFaceDistance scaled with _legScale.
            float neckHolePointOz = (float)(UpperHingeModelZ + UpperTableFaceDistance * _legScale);
            float kneeShift = adaptive
                ? NeckShift(UpperHingeModelZ, _legScale, UpperPlateFaceModelZ, neckHolePointOz) : 0f;

            // lowerTableFaceCKoOz stays 0 here and is passed as-is to InitLowerJointBase.
            float lowerTableFaceCKoOz = 0f;
            (Model3DGroup, Model3DGroup, Model3DGroup, Model3DGroup) upperJointBaseParts;
            (Model3DGroup, Model3DGroup, Model3DGroup, Model3DGroup) lowerJointBaseParts;
            if (ball)
            {
                upperJointBaseParts =
                    InitUpperJointBaseBall(materialDic, actuator.UpperHinge, kneeShift);
                lowerJointBaseParts =
                    InitLowerJointBaseBall(materialDic, actuator.LowerHinge);
            }
            else
            {
                upperJointBaseParts =
                    InitUpperJointBase(materialDic, upperHingeOffset, rotationAngleRad, reflective, mirrorAxis, kneeShift);
                lowerJointBaseParts =
                    InitLowerJointBase(materialDic, lowerHingeOffset, rotationAngleRad, reflective, mirrorAxis, lowerTableFaceCKoOz);
            }
            // Only Item1 of each tuple is stored on the actuator and left unscaled here; Items 2–4
            // are scaled below about their hinge.
            actuator.UpperJointBase = upperJointBaseParts.Item1;
            actuator.LowerJointBase = lowerJointBaseParts.Item1;

            actuator.IndexText = InitIndexText(index, actuator.LowerHinge);

            var lowerHingePoint = ToPoint(actuator.LowerHinge);
            var upperHingePoint = ToPoint(actuator.UpperHinge);
            // Lower parts are scaled about the lower hinge and upper parts about the upper hinge,
            // so each hinge point stays fixed in place. ActuatorShell, UpperFork and the Item1
            // bases are not scaled in this method.
            ScalePart(actuator.LowerJointShaft, _legScale, lowerHingePoint);
            ScalePart(actuator.ActuatorBase, _legScale, lowerHingePoint);
            ScalePart(lowerJointBaseParts.Item2, _legScale, lowerHingePoint);
            ScalePart(lowerJointBaseParts.Item3, _legScale, lowerHingePoint);
            ScalePart(lowerJointBaseParts.Item4, _legScale, lowerHingePoint);

            ScalePart(actuator.UpperJointShaft, _legScale, upperHingePoint);
            ScalePart(upperJointBaseParts.Item2, _legScale, upperHingePoint);
            ScalePart(upperJointBaseParts.Item3, _legScale, upperHingePoint);
            ScalePart(upperJointBaseParts.Item4, _legScale, upperHingePoint);

            // The motor is wrapped rather than scaled in place, and the result replaces the
            // reference stored earlier.
            actuator.Motor = WrapScaled(actuator.Motor, _legScale, lowerHingePoint);

            // Every model the actuator yields goes into _ra, while the billboard label is a visual
            // and goes into _mainModelVisual3D.
            foreach (var model in actuator.Models())
            {
                _ra.Children.Add(model);
            }
            _mainModelVisual3D.Children.Add(actuator.IndexText);

            return actuator;
        }

        private BillboardTextVisual3D InitIndexText(int index, Vector3 lowerHinge)
        {
            // 將內部索引對應為顯示編號。
            int indexText = index switch
            {
                0 => 4,
                1 => 5,
                2 => 6,
                3 => 3,
                4 => 2,
                5 => 1,
                _ => throw new ArgumentOutOfRangeException(nameof(index), index, null),
            };

            // The tag is pushed radially outward in the XY plane from the lower hinge, keeping the
            // hinge's Z. For example, a hinge at (300,400,z) gives direction (0.6,0.8,0), and with
            // an offset of 100 the tag lands at (360,480,z). A hinge on the Z axis falls back to
            // +X.
            Vector3 lowerHingeOffsetXY = lowerHinge;
            lowerHingeOffsetXY.Z = 0f;
            float distance = lowerHingeOffsetXY.Length();
            var dirTag = distance > 1e-6f ? lowerHingeOffsetXY / distance : new Vector3(1f, 0f, 0f);
            var tagPosition = lowerHinge + dirTag * (ReferenceMotorOffsetDistance * _legScale);

            var brush = new SolidColorBrush(WinMediaColor.FromRgb(96, 165, 250));
            var textVisual3D = new BillboardTextVisual3D
            {
                Text = indexText.ToString(),
                Position = new Point3D(tagPosition.X, tagPosition.Y, tagPosition.Z),
                Foreground = brush,
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Background = System.Windows.Media.Brushes.Transparent
            };

            return textVisual3D;
        }
    }
}
