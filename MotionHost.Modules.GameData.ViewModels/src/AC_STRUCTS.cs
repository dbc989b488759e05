using System.Runtime.InteropServices;

namespace MotionHost.Modules.GameData.ViewModels;

// The three shared-memory pages AssettoCorsa reads with Marshal.PtrToStructure. The tree gives only
// the members the host reads, so each struct holds those, in the order they are read; where they
// sit in the game's pages is not in the tree.

/// <summary>
/// The physics page (Local\acpmf_physics). Angles as the game gives them; LocalAngularVelocity and
/// LocalVelocity are x, y, z.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Physics
{
    public float Pitch;
    public float Roll;
    public float Heading;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] LocalAngularVelocity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public float[] LocalVelocity;
}

/// <summary>
/// The graphics page (Local\acpmf_graphics).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Graphics
{
    public AC_STATUS Status;
}

/// <summary>
/// The static-info page (Local\acpmf_static); the host reads none of its members.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct StaticInfo
{
}
