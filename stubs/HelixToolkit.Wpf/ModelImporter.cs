// Stands in for the HelixToolkit.Wpf package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>Reads 3D model files; STL (binary and ASCII) is the format read here.</summary>
public class ModelImporter
{
    /// <summary>
    /// A group holding one <see cref="GeometryModel3D"/> with the file's triangles and a grey
    /// material, not frozen so the caller can change it.
    /// </summary>
    public Model3DGroup Load(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".stl", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only STL files can be imported here: {path}");

        byte[] data = File.ReadAllBytes(path);
        var builder = new MeshBuilder(generateNormals: true, generateTextureCoordinates: false);
        foreach (var (a, b, c) in IsBinaryStl(data) ? ReadBinary(data) : ReadAscii(data))
            builder.AddTriangle(a, b, c);

        var group = new Model3DGroup();
        group.Children.Add(new GeometryModel3D(builder.ToMesh(), MaterialHelper.CreateMaterial(Brushes.LightGray, 1d, 100d, 255, freeze: false)));
        return group;
    }

    // A binary file is an 80-byte header, a triangle count and 50 bytes a triangle; an ASCII file
    // that happens to match that length still starts with "solid" and holds "facet".
    private static bool IsBinaryStl(byte[] data)
    {
        if (data.Length < 84)
            return false;
        long count = BitConverter.ToUInt32(data, 80);
        if (84 + count * 50 != data.Length)
            return false;
        string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 512));
        return !(head.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase) && head.Contains("facet", StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<(Point3D, Point3D, Point3D)> ReadBinary(byte[] data)
    {
        uint count = BitConverter.ToUInt32(data, 80);
        for (int i = 0; i < count; i++)
        {
            // Each record: normal (3 floats), three vertices (9 floats), 2 attribute bytes.
            int offset = 84 + i * 50 + 12;
            yield return (ReadPoint(data, offset), ReadPoint(data, offset + 12), ReadPoint(data, offset + 24));
        }
    }

    private static Point3D ReadPoint(byte[] data, int offset)
        => new(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data, offset + 4), BitConverter.ToSingle(data, offset + 8));

    private static IEnumerable<(Point3D, Point3D, Point3D)> ReadAscii(byte[] data)
    {
        var vertices = new List<Point3D>(3);
        using var reader = new StringReader(Encoding.ASCII.GetString(data));
        while (reader.ReadLine() is { } line)
        {
            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 4 && parts[0].Equals("vertex", StringComparison.OrdinalIgnoreCase))
            {
                vertices.Add(new Point3D(Parse(parts[1]), Parse(parts[2]), Parse(parts[3])));
            }
            else if (parts.Length > 0 && parts[0].Equals("endfacet", StringComparison.OrdinalIgnoreCase))
            {
                if (vertices.Count != 3)
                    throw new InvalidDataException($"An STL facet has {vertices.Count} vertices instead of 3.");
                yield return (vertices[0], vertices[1], vertices[2]);
                vertices.Clear();
            }
        }
    }

    private static double Parse(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
