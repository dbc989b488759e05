/*
 * Builds and tidies WPF MeshGeometry3D data with HelixToolkit's MeshBuilder. BuildExtrudedPolygon
 * takes a planar 3D outline, projects it onto a 2D basis, ear-clips it, and emits two caps plus
 * side quads. AddAnnularPlate and AddRingPlate append flat rings between two outlines to a
 * caller's builder; the second finds its outline points by ray casting. RoundPolygon replaces
 * left-turn corners of a 2D outline with arcs. OrientOutward turns each connected piece's
 * triangles to face away from that piece's centre, and MergeSiblingMeshes folds sibling models
 * that share a material into one mesh; the class holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace MotionHost.ThreeD;

public static class MeshBuilderHelper
{
    /// <summary>
    /// The input may be open, or closed with its last point repeating the first. A negative
    /// thickness extrudes against the Newell normal, and the input points always form the base cap.
    /// </summary>
    public static MeshGeometry3D BuildExtrudedPolygon(IReadOnlyList<Point3D> points, double thickness, double planeEps = 1e-6, double dupEps = 1e-9)
    {
        if (points == null)
        {
            throw new ArgumentNullException(nameof(points));
        }

        if (points.Count < 3)
        {
            throw new ArgumentException("points 至少需要 3 个点才能形成多边形。", nameof(points));
        }

        if (Math.Abs(thickness) < 1e-12)
        {
            throw new ArgumentOutOfRangeException(nameof(thickness), "thickness 不能为 0。");
        }

        var invertExtrudeDir = thickness < 0;
        var thicknessAbs = Math.Abs(thickness);

        // 1) 预处理：去掉相邻重复点
        var cleaned = RemoveConsecutiveDuplicates(points, dupEps);
        if (cleaned.Count < 3)
        {
            throw new ArgumentException("去重后点数不足，无法形成多边形。", nameof(points));
        }

        // 2) 规范化 closed polygon：确保首尾不重复（内部以开放环表示）
        if (!NearlyEqual(cleaned[0], cleaned[^1], dupEps))
        {
            cleaned.Add(cleaned[0]);
        }

        // Four entries here mean at least three corners in the open ring; two distinct points
        // close to a three-entry list and are rejected.
        if (cleaned.Count < 4)
        {
            throw new ArgumentException("闭合后点数不足，无法形成多边形。", nameof(points));
        }

        var poly = cleaned.Take(cleaned.Count - 1).ToList(); // 开放环：N 个点
        if (poly.Count < 3)
        {
            throw new ArgumentException("顶点数不足。", nameof(points));
        }

        // 3) 稳健法向：Newell
        var n = ComputeNormalNewell(poly);
        var nLen = n.Length;

        // The Newell vector's length is twice the polygon's area, so a near-zero length means
        // collinear or coincident points.
        if (nLen < 1e-12)
        {
            throw new InvalidOperationException("无法计算稳定的法向：点集可能退化（共线/重复过多/面积接近 0）。");
        }

        n /= nLen;

        // 4) 平面一致性检查 + 计算平面原点 O（用于投影与后续构造）
        var o = poly[0];
        double maxOffPlane = 0;

        for (int i = 1; i < poly.Count; i++)
        {
            var d = Math.Abs(Vector3D.DotProduct(poly[i] - o, n));
            if (d > maxOffPlane)
            {
                maxOffPlane = d;
            }
        }

        if (maxOffPlane > planeEps)
        {
            throw new InvalidOperationException($"点集不共面：最大离面距离 {maxOffPlane:G} 超过容差 planeEps={planeEps:G}。");
        }

        // The flip comes after the plane check, which only uses absolute distances; from here on n
        // is the extrusion direction.
        if (invertExtrudeDir)
        {
            n = -n;
        }

        // 5) 构造平面局部坐标基 (t, b)
        // 任何非平行的参考轴都可以，只是计算过程数值不同，对可视化结果没有影响
        var axis = PickNonParallelAxis(n);
        // t = n × axis and b = n × t give t × b = n, so the projection keeps the polygon's winding
        // about n. The shoelace area in (t, b) then has the sign of the Newell vector's dot
        // product with n: positive for a positive thickness, negative once n was flipped.
        var t = Vector3D.CrossProduct(n, axis);
        t.Normalize();

        var b = Vector3D.CrossProduct(n, t);
        b.Normalize();

        // 6) 投影到 2D 并计算面积方向，用于修正端盖与侧面的绕序
        var poly2 = new List<global::System.Windows.Point>(poly.Count);
        foreach (var p in poly)
        {
            var v = p - o;
            poly2.Add(new global::System.Windows.Point(Vector3D.DotProduct(v, t), Vector3D.DotProduct(v, b)));
        }

        // Triangles come back as index triples into poly, so the same indices address baseCap and
        // topCap.
        var triangles2 = TriangulatePolygonEarClipping(poly2);

        var n0 = poly.Count;
        var baseCap = poly.ToArray();
        var topCap = new Point3D[n0];

        // Each top vertex is its base vertex shifted by thicknessAbs along n.
        var normalVec = n * thicknessAbs;
        for (int i = 0; i < n0; i++)
        {
            topCap[i] = baseCap[i] + normalVec;
        }

        var mb = new MeshBuilder(false, false, false);

        bool ccw = IsPolygonCCW(poly2); // 二维投影后逆时针为 true

        // A triangle counterclockwise in the (t, b) plane faces +n by the right-hand rule, so the
        // top cap keeps that order and the base cap takes the reverse; a clockwise projection
        // swaps both so the top still faces +n and the base −n.
        foreach (var (a, b2, c) in triangles2)
        {
            // +N 端盖（顶面）
            if (ccw)
            {
                mb.AddTriangle(topCap[a], topCap[b2], topCap[c]);
            }
            else
            {
                mb.AddTriangle(topCap[c], topCap[b2], topCap[a]);
            }

            // -N 端盖（底面），绕序相反
            if (ccw)
            {
                mb.AddTriangle(baseCap[c], baseCap[b2], baseCap[a]);
            }
            else
            {
                mb.AddTriangle(baseCap[a], baseCap[b2], baseCap[c]);
            }
        }

        for (int i = 0; i < n0; i++)
        {
            // j wraps to 0 on the last corner so the closing edge also gets a wall. Each quad's
            // winding makes its normal (edge × n) point away from the interior.
            var j = (i + 1) % n0;

            if (ccw)
            {
                mb.AddQuad(baseCap[i], baseCap[j], topCap[j], topCap[i]);
            }
            else
            {
                mb.AddQuad(baseCap[i], topCap[i], topCap[j], baseCap[j]);
            }
        }

        return mb.ToMesh();
    }

    // 在 xy 平面内 (center,outerRadius) 和 (center,innerRadius) 合围，z 从 z0 到 z1 地挤出平板
    public static void AddAnnularPlate(MeshBuilder mesh, Point3D center, double outerRadius, double innerRadius, double z0, double z1, int segments = 96)
    {
        Point3D At(Point3D p, double z) => new Point3D(p.X, p.Y, z);

        // Invalid sizes or a null builder return silently without adding geometry.
        if (mesh == null || outerRadius <= innerRadius || innerRadius <= 0 || z1 <= z0)
        {
            return;
        }

        // At least 8 segments; the default 96 gives steps of 2π/96, i.e. 3.75 degrees.
        segments = Math.Max(segments, 8);

        for (int i = 0; i < segments; i++)
        {
            double a0 = 2 * Math.PI * i / segments;
            double a1 = 2 * Math.PI * (i + 1) / segments;

            // Ring points are built at z = 0 and lifted by At to each face height.
            var o0 = new Point3D(center.X + outerRadius * Math.Cos(a0), center.Y + outerRadius * Math.Sin(a0), 0);
            var o1 = new Point3D(center.X + outerRadius * Math.Cos(a1), center.Y + outerRadius * Math.Sin(a1), 0);
            var q0 = new Point3D(center.X + innerRadius * Math.Cos(a0), center.Y + innerRadius * Math.Sin(a0), 0);
            var q1 = new Point3D(center.X + innerRadius * Math.Cos(a1), center.Y + innerRadius * Math.Sin(a1), 0);

            // Each segment adds four quads: the top at z1 facing +z, the bottom at z0 in reverse
            // order facing −z, the outer wall facing away from the center and the inner wall
            // facing toward it.
            mesh.AddQuad(At(q0, z1), At(o0, z1), At(o1, z1), At(q1, z1));
            mesh.AddQuad(At(q1, z0), At(o1, z0), At(o0, z0), At(q0, z0));
            mesh.AddQuad(At(o0, z0), At(o1, z0), At(o1, z1), At(o0, z1));
            mesh.AddQuad(At(q0, z0), At(q0, z1), At(q1, z1), At(q1, z0));
        }
    }

    // 按照射线扫掠实现的任意环形环平板：外环和内环都跟着射线依次求交
    public static void AddRingPlate(MeshBuilder mesh, global::System.Windows.Point center, IReadOnlyList<global::System.Windows.Point> outer, IReadOnlyList<global::System.Windows.Point> inner, double z0, double z1)
    {
        Point3D At(global::System.Windows.Point p, double z) => new Point3D(p.X, p.Y, z);

        if (mesh == null || outer == null || inner == null || outer.Count < 3 || inner.Count < 3 || z1 <= z0)
        {
            return;
        }

        // Every corner angle of both outlines becomes a ray, so no corner of either outline falls
        // strictly between two neighbouring rays.
        var angles = new List<double>(outer.Count + inner.Count);
        foreach (var p in outer)
        {
            // Atan2 gives angles in (−π, π], so after sorting the list starts near −π.
            angles.Add(Math.Atan2(p.Y - center.Y, p.X - center.X));
        }

        foreach (var p in inner)
        {
            angles.Add(Math.Atan2(p.Y - center.Y, p.X - center.X));
        }

        angles.Sort();

        for (int i = 0; i < angles.Count; i++)
        {
            double a0 = angles[i];
            // The last wedge closes the circle: angles −3.0 and 3.0 give a final wedge from 3.0 to
            // −3.0 + 2π ≈ 3.283.
            double a1 = i + 1 < angles.Count ? angles[i + 1] : angles[0] + 2 * Math.PI;
            // Equal or nearly equal angles, such as two outlines with corners on the same ray,
            // would make a zero-width wedge, so they are skipped.
            if (a1 - a0 < 1e-6)
            {
                continue;
            }

            // 径向弦的端点 = 这条射线与外/内多边形实际轮廓的交点
            var o0 = RayPoint(outer, center, a0);
            var o1 = RayPoint(outer, center, a1);
            var q0 = RayPoint(inner, center, a0);
            var q1 = RayPoint(inner, center, a1);

            // Same four-quad pattern as AddAnnularPlate, with outline hits in place of circle
            // points.
            mesh.AddQuad(At(q0, z1), At(o0, z1), At(o1, z1), At(q1, z1));
            mesh.AddQuad(At(q1, z0), At(o1, z0), At(o0, z0), At(q0, z0));
            mesh.AddQuad(At(o0, z0), At(o1, z0), At(o1, z1), At(o0, z1));
            mesh.AddQuad(At(q0, z0), At(q0, z1), At(q1, z1), At(q1, z0));
        }
    }

    /// <summary>
    /// Finds where a ray from center at the given angle first meets the outline; the list is
    /// treated as closed.
    /// </summary>
    private static global::System.Windows.Point RayPoint(IReadOnlyList<global::System.Windows.Point> polygon, global::System.Windows.Point center, double angle)
    {
        double dx = Math.Cos(angle), dy = Math.Sin(angle);
        double bestT = double.MaxValue;
        for (int i = 0; i < polygon.Count; i++)
        {
            var e0 = polygon[i];
            var e1 = polygon[(i + 1) % polygon.Count];
            double ex = e1.X - e0.X, ey = e1.Y - e0.Y;
            // Solves center + t·(dx, dy) = e0 + u·(ex, ey) by Cramer's rule; a near-zero det means
            // the ray runs parallel to the edge, which is skipped.
            double det = dx * ey - dy * ex;
            if (Math.Abs(det) < 1e-12)
            {
                continue;
            }

            double px = e0.X - center.X, py = e0.Y - center.Y;
            double t = (px * ey - py * ex) / det;
            double u = (px * dy - py * dx) / det;
            // t > 0 keeps hits ahead of the center, u within [0, 1] plus a 1e-9 slack keeps hits
            // on the segment including its end points, and the smallest t is the nearest crossing.
            if (t > 0 && u >= -1e-9 && u <= 1.0 + 1e-9 && t < bestT)
            {
                bestT = t;
            }
        }

        // 射线没有与任何一条边相交时回退到中心
        if (bestT == double.MaxValue)
        {
            bestT = 0;
        }

        return new global::System.Windows.Point(center.X + dx * bestT, center.Y + dy * bestT);
    }

    // 用圆弧替换多边形的尖角
    public static List<global::System.Windows.Point> RoundPolygon(IReadOnlyList<global::System.Windows.Point> points, double radius, int segmentsPerCorner = 8)
    {
        // Capacity covers every corner emitting segmentsPerCorner + 1 points; points?.Count lets a
        // null input reach the return below with an empty list.
        var result = new List<global::System.Windows.Point>(points?.Count * (segmentsPerCorner + 1) ?? 0);
        if (points == null || points.Count < 3)
        {
            return result;
        }

        // A non-positive radius returns a copy of the corners unchanged.
        if (radius <= 0)
        {
            result.AddRange(points);
            return result;
        }

        int m = points.Count;
        // Fewer than 2 steps per arc are raised to 2.
        segmentsPerCorner = Math.Max(segmentsPerCorner, 2);

        for (int i = 0; i < m; i++)
        {
            var prev = points[(i - 1 + m) % m];
            var cur = points[i];
            var next = points[(i + 1) % m];

            double ax = cur.X - prev.X, ay = cur.Y - prev.Y;
            double aLen = Math.Sqrt(ax * ax + ay * ay);
            double bx = next.X - cur.X, by = next.Y - cur.Y;
            double bLen = Math.Sqrt(bx * bx + by * by);
            // A zero-length neighbouring edge gives no direction, so the corner is kept sharp.
            if (aLen < 1e-9 || bLen < 1e-9)
            {
                result.Add(cur);
                continue;
            }

            ax /= aLen; ay /= aLen; bx /= bLen; by /= bLen;

            // 转向角 θ，只有左转（θ > 0）的拐角才做圆角
            double theta = Math.Atan2(ax * by - ay * bx, ax * bx + ay * by);
            // Right turns and straight runs stay sharp; for a counterclockwise outline these are
            // the reflex and collinear corners.
            if (theta < 1e-6)
            {
                result.Add(cur);
                continue;
            }

            // 切点到拐角的距离 d = r * tan(θ/2)，过短的边会限制实际半径
            var d = Math.Min(radius * Math.Tan(theta / 2), Math.Min(aLen, bLen) * 0.45);
            var r = d / Math.Tan(theta / 2);
            // t1 is the tangent point on the incoming edge, a distance d before the corner.
            var t1 = new global::System.Windows.Point(cur.X - ax * d, cur.Y - ay * d);

            // 圆心在 t1 沿左侧法向偏移一个曲率半径的位置
            var cx = t1.X - ay * r;
            var cy = t1.Y + ax * r;
            // a0 is t1's angle about the arc center; the loop sweeps θ counterclockwise, so s = 0
            // lands on t1 and s = segmentsPerCorner on the outgoing edge's tangent point.
            var a0 = Math.Atan2(t1.Y - cy, t1.X - cx);
            for (int s = 0; s <= segmentsPerCorner; s++)
            {
                var aCur = a0 + theta * s / segmentsPerCorner;
                result.Add(new global::System.Windows.Point(cx + r * Math.Cos(aCur), cy + r * Math.Sin(aCur)));
            }
        }

        return result;
    }

    // 统一全部面片的绕序，令各面的法线都指向外侧
    public static MeshGeometry3D OrientOutward(MeshGeometry3D mesh)
    {
        var positions = mesh.Positions;
        var indices = mesh.TriangleIndices;
        // Indices past the last multiple of three are ignored.
        int triangles = indices.Count / 3;

        // 坐标重合的顶点与同一三角形的顶点合并为连通分量
        var parent = Enumerable.Range(0, positions.Count).ToArray();
        // Path-compressing find: each lookup re-points the visited entry straight at its root, so
        // later lookups stay short. The walk is iterative, so a long chain does not deepen the
        // call stack.
        int Find(int up)
        {
            var root = up;
            while (parent[root] != root)
            {
                root = parent[root];
            }

            while (parent[up] != root)
            {
                var next = parent[up];
                parent[up] = root;
                up = next;
            }

            return root;
        }
        // Union hangs the first root under the second's root, without ranking.
        void Union(int a, int other) => parent[Find(a)] = Find(other);

        // keep maps a position rounded to 1/1000 of a unit per axis to the first vertex with that
        // key. For example, 0.0004 and −0.0004 both round to 0 and are joined.
        var keep = new Dictionary<(long, long, long), int>();
        for (int i = 0; i < positions.Count; i++)
        {
            var p = positions[i];
            var k = ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000), (long)Math.Round(p.Z * 1000));
            if (keep.TryGetValue(k, out var prev))
            {
                Union(i, prev);
            }
            else
            {
                keep[k] = i;
            }
        }

        // Joining each triangle's corners merges each connected surface, and the position keys
        // join pieces that touch at coincident vertices.
        for (int t = 0; t < triangles; t++)
        {
            Union(indices[t * 3], indices[t * 3 + 1]);
            Union(indices[t * 3], indices[t * 3 + 2]);
        }

        // 每个连通分量的去重顶点坐标求和与计数，用于求其中心
        var gradient = new Dictionary<int, (Vector3D Grad, int Count)>();
        // Only keep values are summed, so coincident duplicates count once toward a center. Every
        // root has an entry, since each vertex is either a keep value or joined to one.
        foreach (var (p, root) in keep.Select(kv => (kv.Value, Find(kv.Value))))
        {
            gradient.TryGetValue(root, out var sum);
            gradient[root] = (sum.Grad + (Vector3D)positions[p], sum.Count + 1);
        }

        // Existing normals are cloned only when there is one per position; otherwise the result
        // has none.
        var normals = mesh.Normals.Count == positions.Count ? mesh.Normals.Clone() : null;
        var flipped = new HashSet<int>();
        var newIndices = new Int32Collection(indices.Count);
        for (int t = 0; t < triangles; t++)
        {
            int a = indices[t * 3], b = indices[t * 3 + 1], c = indices[t * 3 + 2];
            var pa = positions[a];
            // n follows the right-hand order a, b, c; c1 is the component's center and center is
            // the triangle's centroid.
            var n = Vector3D.CrossProduct(positions[b] - pa, positions[c] - pa);
            var (sum, _) = gradient[Find(a)];
            var c1 = (Point3D)(sum / gradient[Find(a)].Count);
            var center = (Point3D)(((Vector3D)pa + (Vector3D)positions[b] + (Vector3D)positions[c]) / 3);

            // A face normal pointing toward its component's center counts as inward, so b and c
            // are swapped. For a cube centered at the origin, a top face at z = 1 with normal −z
            // gives a negative dot product and is flipped.
            if (Vector3D.DotProduct(n, center - c1) < 0)
            {
                newIndices.Add(a); newIndices.Add(c); newIndices.Add(b);
                // flipped is a set, so a vertex shared by several flipped triangles has its normal
                // negated once.
                flipped.Add(a); flipped.Add(b); flipped.Add(c);
            }
            else
            {
                newIndices.Add(a); newIndices.Add(b); newIndices.Add(c);
            }
        }

        // 取反了顶点索引的绕序的面片，还需要取反对应顶点的已有法线
        if (normals != null)
        {
            foreach (var p in flipped)
            {
                normals[p] = -normals[p];
            }
        }

        // The result shares the input's Positions and TextureCoordinates collections; only the
        // index list and normals are new.
        var fixedMesh = new MeshGeometry3D { Positions = positions, TextureCoordinates = mesh.TextureCoordinates, TriangleIndices = newIndices };
        if (normals != null)
        {
            fixedMesh.Normals = normals;
        }

        fixedMesh.Freeze();
        return fixedMesh;
    }

    // 同材质、无变换的兄弟 GeometryModel3D 合并成一份网格
    public static void MergeSiblingMeshes(Model3DGroup group)
    {
        // Nested groups are merged first, depth-first.
        foreach (var sub in group.Children.OfType<Model3DGroup>())
        {
            MergeSiblingMeshes(sub);
        }

        // Candidates need a MeshGeometry3D and no effective transform, since positions are copied
        // as they are. Grouping also keys on whether normals and texture coordinates are
        // per-vertex, so merged arrays stay aligned with positions. Only batches of two or more
        // are merged, and ToList materializes them before Children changes.
        foreach (var batch in group.Children.OfType<GeometryModel3D>()
            .Where(m => m.Geometry is MeshGeometry3D && (m.Transform == null || m.Transform.Value.IsIdentity))
            .GroupBy(m => (m.Material, m.BackMaterial, Lit: ((MeshGeometry3D)m.Geometry).Normals.Count == ((MeshGeometry3D)m.Geometry).Positions.Count, Textured: ((MeshGeometry3D)m.Geometry).TextureCoordinates.Count == ((MeshGeometry3D)m.Geometry).Positions.Count))
            .Where(b => b.Count() > 1)
            .ToList())
        {
            var models = batch.ToList();
            var merged = new MeshGeometry3D();
            var indices = new Int32Collection();
            foreach (var m in models.Select(m => (MeshGeometry3D)m.Geometry))
            {
                // offset shifts each source's indices past the positions already copied: after an
                // 8-vertex first mesh, the second mesh's index 0 becomes 8.
                int offset = merged.Positions.Count;
                foreach (var p in m.Positions)
                {
                    merged.Positions.Add(p);
                }

                if (batch.Key.Lit)
                {
                    foreach (var n in m.Normals)
                    {
                        merged.Normals.Add(n);
                    }
                }

                if (batch.Key.Textured)
                {
                    foreach (var t in m.TextureCoordinates)
                    {
                        merged.TextureCoordinates.Add(t);
                    }
                }

                foreach (var i in m.TriangleIndices)
                {
                    indices.Add(i + offset);
                }
            }

            merged.TriangleIndices = indices;
            merged.Freeze();

            var combined = new GeometryModel3D(merged, batch.Key.Material) { BackMaterial = batch.Key.BackMaterial };
            // The merged model takes the first member's slot, keeping its place in child order,
            // and the other members are removed.
            group.Children[group.Children.IndexOf(models[0])] = combined;
            foreach (var extra in models.Skip(1))
            {
                group.Children.Remove(extra);
            }
        }
    }

    /// <summary>
    /// Newell's sum over edges gives a plane normal whose length is twice the area, pointing by
    /// right-hand winding. The square (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives nz = 0 + 0 + 2 + 0,
    /// so the vector is (0, 0, 2).
    /// </summary>
    private static Vector3D ComputeNormalNewell(IReadOnlyList<Point3D> poly)
    {
        double nx = 0, ny = 0, nz = 0;
        int m = poly.Count;

        for (int i = 0; i < m; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % m];

            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }

        return new Vector3D(nx, ny, nz);
    }

    private static Vector3D PickNonParallelAxis(Vector3D n)
    {
        // The axis matching n's smallest absolute component is the one least aligned with n, so n
        // × axis stays far from zero.
        double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
        if (ax <= ay && ax <= az)
        {
            return new Vector3D(1, 0, 0);
        }

        if (ay <= ax && ay <= az)
        {
            return new Vector3D(0, 1, 0);
        }

        return new Vector3D(0, 0, 1);
    }

    /// <summary>
    /// The tolerance applies per axis, so it describes a box rather than a sphere.
    /// </summary>
    private static bool NearlyEqual(Point3D a, Point3D b, double eps) =>
        Math.Abs(a.X - b.X) <= eps && Math.Abs(a.Y - b.Y) <= eps && Math.Abs(a.Z - b.Z) <= eps;

    /// <summary>
    /// Each point is compared with the previous input point, not the last kept one; the first and
    /// last points are not compared.
    /// </summary>
    private static List<Point3D> RemoveConsecutiveDuplicates(IReadOnlyList<Point3D> pts, double eps)
    {
        var outList = new List<Point3D>(pts.Count);
        Point3D? last = null;

        foreach (var p in pts)
        {
            if (last == null || !NearlyEqual(last.Value, p, eps))
            {
                outList.Add(p);
            }

            last = p;
        }

        return outList;
    }

    private static bool IsPolygonCCW(IReadOnlyList<global::System.Windows.Point> poly)
    {
        // The sum is twice the signed area, so a zero-area outline reports false.
        double area2 = 0;
        int n = poly.Count;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            area2 += poly[i].X * poly[j].Y - poly[j].X * poly[i].Y; // 2D shoelace
        }

        return area2 > 0; // >0 CCW, <0 CW
    }

    private static List<(int, int, int)> TriangulatePolygonEarClipping(IReadOnlyList<global::System.Windows.Point> poly)
    {
        if (poly.Count < 3)
        {
            throw new ArgumentException("poly 顶点数不足。");
        }

        // idx holds the remaining vertex indices; each outer pass clips one ear and removes its
        // tip, or throws.
        var idx = Enumerable.Range(0, poly.Count).ToList();

        // 输出三角形
        var tris = new List<(int, int, int)>(poly.Count - 2);

        // 按多边形自身的环向判断凸性
        bool ccw = IsPolygonCCW(poly);

        // guard limits the outer loop to 10000 passes.
        int guard = 0;

        while (idx.Count > 3 && guard++ < 10000)
        {
            bool earFound = false;

            for (int i = 0; i < idx.Count; i++)
            {
                // ia and ic are ib's neighbours in the remaining ring, wrapping at both ends.
                int ia = idx[(i - 1 + idx.Count) % idx.Count];
                int ib = idx[i];
                int ic = idx[(i + 1) % idx.Count];

                var a = poly[ia];
                var b = poly[ib];
                var c = poly[ic];

                // 凸性判据
                if (!IsConvex(a, b, c, ccw))
                {
                    continue;
                }

                bool hasPointInside = false;
                // Only remaining vertices are tested. Points on the edges count as inside, so a
                // vertex touching the candidate blocks it.
                for (int k = 0; k < idx.Count; k++)
                {
                    int ip = idx[k];
                    if (ip == ia || ip == ib || ip == ic)
                    {
                        continue;
                    }

                    if (PointInTriangle(poly[ip], a, b, c))
                    {
                        hasPointInside = true;
                        break;
                    }
                }

                if (hasPointInside)
                {
                    continue;
                }

                // The ear keeps ring order, so its winding matches the polygon's.
                tris.Add((ia, ib, ic));
                idx.RemoveAt(i);
                earFound = true;
                break;
            }

            if (!earFound)
            {
                throw new InvalidOperationException("三角化失败：多边形可能自交、点顺序不正确或包含重复/共线退化。");
            }
        }

        // The last three indices form the final triangle.
        if (idx.Count == 3)
        {
            tris.Add((idx[0], idx[1], idx[2]));
        }

        return tris;
    }

    private static bool IsConvex(global::System.Windows.Point a, global::System.Windows.Point b, global::System.Windows.Point c, bool ccw)
    {
        // cross with CCW reference
        double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // The cross product is (b − a) × (c − a), so collinear points are never convex in either
        // orientation.
        return ccw ? cross > 0 : cross < 0;
    }

    private static bool PointInTriangle(global::System.Windows.Point p, global::System.Windows.Point a, global::System.Windows.Point b, global::System.Windows.Point c)
    {
        // barycentric sign method
        double d1 = p.X - c.X;
        double d2 = p.Y - c.Y;

        double d3 = c.X - b.X;
        double d4 = b.Y - c.Y;

        // For a = (0,0), b = (1,0), c = (0,1), p = (0.25,0.25): denom = 1, bary0 = 0.5, bary1 =
        // 0.25, and their sum 0.75 ≤ 1, so p is inside.
        double denom = d4 * (a.X - c.X) + d3 * (a.Y - c.Y);
        double bary0 = d4 * d1 + d3 * d2;
        double bary1 = (c.Y - a.Y) * d1 + (a.X - c.X) * d2;

        // For CCW polygon, check all non-negative; for CW, check all non-positive
        if (denom < 0)
        {
            // The sign of denom follows the triangle's orientation, and both branches accept
            // points on the edges.
            return (bary0 <= 0 && bary1 <= 0 && (bary0 + bary1) >= denom);
        }

        return (bary0 >= 0 && bary1 >= 0 && (bary0 + bary1) <= denom);
    }
}
