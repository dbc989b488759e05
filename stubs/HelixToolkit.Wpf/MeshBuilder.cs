// Stands in for the HelixToolkit.Wpf package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>
/// Collects triangles from the Add* calls and hands them out as a <see cref="MeshGeometry3D"/>.
/// Every shape gets its own vertices; triangles wind counter-clockwise seen from outside, and
/// the normals point outwards (smooth on curved surfaces, flat on faces).
/// </summary>
public class MeshBuilder
{
    private readonly bool _generateNormals;
    private readonly bool _generateTextureCoordinates;
    private readonly Point3DCollection _positions = new();
    private readonly Vector3DCollection _normals = new();
    private readonly PointCollection _textureCoordinates = new();
    private readonly Int32Collection _triangleIndices = new();

    /// <param name="generateNormals">Whether the mesh carries vertex normals (otherwise WPF computes them).</param>
    /// <param name="generateTextureCoordinates">Whether the mesh carries texture coordinates.</param>
    /// <param name="calculateTangents">Tangents are not built here; the flag is accepted and ignored.</param>
    public MeshBuilder(bool generateNormals = true, bool generateTextureCoordinates = true, bool calculateTangents = false)
    {
        _generateNormals = generateNormals;
        _generateTextureCoordinates = generateTextureCoordinates;
    }

    public void AddTriangle(Point3D p0, Point3D p1, Point3D p2)
    {
        Vector3D normal = Normal(p1 - p0, p2 - p0);
        int start = _positions.Count;
        AddVertex(p0, normal, new Point(0, 0));
        AddVertex(p1, normal, new Point(1, 0));
        AddVertex(p2, normal, new Point(0, 1));
        AddTriangleIndices(start, start + 1, start + 2);
    }

    /// <summary>A flat quad p0-p1-p2-p3, counter-clockwise seen from the side it faces.</summary>
    public void AddQuad(Point3D p0, Point3D p1, Point3D p2, Point3D p3)
    {
        Vector3D normal = Normal(p1 - p0, p2 - p0);
        int start = _positions.Count;
        AddVertex(p0, normal, new Point(0, 1));
        AddVertex(p1, normal, new Point(1, 1));
        AddVertex(p2, normal, new Point(1, 0));
        AddVertex(p3, normal, new Point(0, 0));
        AddTriangleIndices(start, start + 1, start + 2);
        AddTriangleIndices(start, start + 2, start + 3);
    }

    /// <summary>An axis-aligned box of the given edge lengths around <paramref name="center"/>.</summary>
    public void AddBox(Point3D center, double xLength, double yLength, double zLength)
    {
        var x = new Vector3D(xLength / 2, 0, 0);
        var y = new Vector3D(0, yLength / 2, 0);
        var z = new Vector3D(0, 0, zLength / 2);
        // Each face: its outward offset, then two in-plane half edges a and b with a × b outwards.
        AddFace(center + x, y, z);
        AddFace(center - x, z, y);
        AddFace(center + y, z, x);
        AddFace(center - y, x, z);
        AddFace(center + z, x, y);
        AddFace(center - z, y, x);
    }

    /// <summary>A cylinder from <paramref name="p1"/> to <paramref name="p2"/>, closed by the caps asked for.</summary>
    public void AddCylinder(Point3D p1, Point3D p2, double diameter, int thetaDiv = 32, bool cap1 = true, bool cap2 = true)
    {
        AddFrustum(p1, p2, diameter / 2, diameter / 2, thetaDiv, cap1, cap2);
    }

    /// <summary>
    /// A cone (or truncated cone) of <paramref name="height"/> along <paramref name="direction"/>
    /// from <paramref name="origin"/>, narrowing from <paramref name="baseRadius"/> to
    /// <paramref name="topRadius"/>.
    /// </summary>
    public void AddCone(Point3D origin, Vector3D direction, double baseRadius, double topRadius, double height, bool baseCap, bool topCap, int thetaDiv)
    {
        Vector3D axis = direction;
        axis.Normalize();
        AddFrustum(origin, origin + axis * height, baseRadius, topRadius, thetaDiv, baseCap, topCap);
    }

    /// <summary>A sphere as a grid of <paramref name="thetaDiv"/> slices around Z and <paramref name="phiDiv"/> rings from pole to pole.</summary>
    public void AddSphere(Point3D center, double radius = 1, int thetaDiv = 20, int phiDiv = 10)
    {
        int start = _positions.Count;
        for (int j = 0; j <= phiDiv; j++)
        {
            double phi = Math.PI * j / phiDiv;
            for (int i = 0; i <= thetaDiv; i++)
            {
                double theta = 2 * Math.PI * i / thetaDiv;
                var direction = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                AddVertex(center + direction * radius, direction, new Point((double)i / thetaDiv, (double)j / phiDiv));
            }
        }

        int row = thetaDiv + 1;
        for (int j = 0; j < phiDiv; j++)
        {
            for (int i = 0; i < thetaDiv; i++)
            {
                int a = start + j * row + i;
                int b = a + row;
                AddTriangleIndices(a, b, b + 1);
                AddTriangleIndices(a, b + 1, a + 1);
            }
        }
    }

    /// <summary>The mesh of everything added so far; frozen when <paramref name="freeze"/> is true.</summary>
    public MeshGeometry3D ToMesh(bool freeze = false)
    {
        var mesh = new MeshGeometry3D
        {
            Positions = _positions.Clone(),
            TriangleIndices = _triangleIndices.Clone(),
        };
        if (_generateNormals)
            mesh.Normals = _normals.Clone();
        if (_generateTextureCoordinates)
            mesh.TextureCoordinates = _textureCoordinates.Clone();
        if (freeze)
            mesh.Freeze();
        return mesh;
    }

    private void AddFace(Point3D faceCenter, Vector3D a, Vector3D b)
        => AddQuad(faceCenter - a - b, faceCenter + a - b, faceCenter + a + b, faceCenter - a + b);

    // The side from p1 (radius r1) to p2 (radius r2), then the caps: the one at p1 faces away from
    // p2, the one at p2 away from p1. A zero radius gets no cap.
    private void AddFrustum(Point3D p1, Point3D p2, double r1, double r2, int thetaDiv, bool cap1, bool cap2)
    {
        Vector3D axis = p2 - p1;
        double length = axis.Length;
        if (length <= 0 || thetaDiv < 3)
            return;
        axis /= length;
        // u, v and the axis form a right-handed frame, so angles grow counter-clockwise seen from p2.
        Vector3D helper = Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0);
        Vector3D u = Vector3D.CrossProduct(helper, axis);
        u.Normalize();
        Vector3D v = Vector3D.CrossProduct(axis, u);

        var radial = new Vector3D[thetaDiv + 1];
        for (int i = 0; i <= thetaDiv; i++)
        {
            double t = 2 * Math.PI * i / thetaDiv;
            radial[i] = u * Math.Cos(t) + v * Math.Sin(t);
        }

        int start = _positions.Count;
        for (int i = 0; i <= thetaDiv; i++)
        {
            // The side normal leans towards the narrow end by the slope of the side.
            Vector3D normal = radial[i] * length + axis * (r1 - r2);
            normal.Normalize();
            double s = (double)i / thetaDiv;
            AddVertex(p1 + radial[i] * r1, normal, new Point(s, 1));
            AddVertex(p2 + radial[i] * r2, normal, new Point(s, 0));
        }
        for (int i = 0; i < thetaDiv; i++)
        {
            int b0 = start + 2 * i, t0 = b0 + 1, b1 = b0 + 2, t1 = b0 + 3;
            AddTriangleIndices(b0, b1, t1);
            AddTriangleIndices(b0, t1, t0);
        }

        if (cap1 && r1 > 0)
            AddDisc(p1, -axis, radial, r1, reverse: true);
        if (cap2 && r2 > 0)
            AddDisc(p2, axis, radial, r2, reverse: false);
    }

    private void AddDisc(Point3D center, Vector3D normal, Vector3D[] radial, double radius, bool reverse)
    {
        int centerIndex = _positions.Count;
        int divisions = radial.Length - 1;
        AddVertex(center, normal, new Point(0.5, 0.5));
        for (int i = 0; i <= divisions; i++)
        {
            double t = 2 * Math.PI * i / divisions;
            AddVertex(center + radial[i] * radius, normal, new Point(0.5 + 0.5 * Math.Cos(t), 0.5 + 0.5 * Math.Sin(t)));
        }
        for (int i = 1; i <= divisions; i++)
        {
            if (reverse)
                AddTriangleIndices(centerIndex, centerIndex + i + 1, centerIndex + i);
            else
                AddTriangleIndices(centerIndex, centerIndex + i, centerIndex + i + 1);
        }
    }

    private void AddVertex(Point3D position, Vector3D normal, Point textureCoordinate)
    {
        _positions.Add(position);
        _normals.Add(normal);
        _textureCoordinates.Add(textureCoordinate);
    }

    private void AddTriangleIndices(int a, int b, int c)
    {
        _triangleIndices.Add(a);
        _triangleIndices.Add(b);
        _triangleIndices.Add(c);
    }

    private static Vector3D Normal(Vector3D e1, Vector3D e2)
    {
        Vector3D normal = Vector3D.CrossProduct(e1, e2);
        if (normal.LengthSquared > 0)
            normal.Normalize();
        return normal;
    }
}
