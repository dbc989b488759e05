// Stands in for the HelixToolkit.Wpf package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>Builds lit materials: a diffuse layer of the brush and a grey specular highlight.</summary>
public static class MaterialHelper
{
    public static Material CreateMaterial(Brush brush) => CreateMaterial(brush, 1d, 100d);

    public static Material CreateMaterial(Brush brush, double specularPower) => CreateMaterial(brush, 1d, specularPower);

    /// <param name="brush">The colour of the surface.</param>
    /// <param name="opacity">0 (invisible) to 1 (opaque), applied to a copy of the brush.</param>
    /// <param name="specularPower">The sharpness of the highlight; 0 leaves the highlight out.</param>
    /// <param name="ambient">The grey level (0-255) of the colour the surface reflects of ambient light.</param>
    /// <param name="freeze">Whether the material is frozen (shareable across threads, no change tracking).</param>
    public static Material CreateMaterial(Brush brush, double opacity, double specularPower = 100, byte ambient = 255, bool freeze = true)
    {
        Brush surface = brush;
        if (opacity < 1)
        {
            surface = brush.Clone();
            surface.Opacity = brush.Opacity * opacity;
        }

        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(surface) { AmbientColor = Color.FromRgb(ambient, ambient, ambient) });
        if (specularPower > 0)
            material.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(64, 64, 64)), specularPower));
        if (freeze)
            material.Freeze();
        return material;
    }
}
