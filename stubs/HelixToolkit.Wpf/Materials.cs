// Stands in for the HelixToolkit.Wpf package here; it is not that package. Written from how MotionHost and the Emulator use it.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>Ready-made frozen materials.</summary>
public static class Materials
{
    public static readonly Material Red = MaterialHelper.CreateMaterial(Brushes.Red);

    public static readonly Material Blue = MaterialHelper.CreateMaterial(Brushes.Blue);

    public static readonly Material White = MaterialHelper.CreateMaterial(Brushes.White);
}
