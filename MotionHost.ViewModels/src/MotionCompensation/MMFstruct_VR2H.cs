/*
 * Lays out a fixed block of forty doubles followed by two unsigned integers so its bytes can be
 * copied to or from unmanaged memory as one unit. The first seven doubles carry a rotation and a
 * position, and the rest are reserved.
 */
using System.Runtime.InteropServices;

namespace MotionHost.ViewModels.MotionCompensation;

/// <summary>
/// Sequential layout with Pack = 1 keeps declaration order with no padding: 40 doubles take 320
/// bytes and two uints take 8, so the block is 328 bytes, and any added or reordered field shifts
/// every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MMFstruct_VR2H
{
    public double HeaderRotW;
    public double HeaderRotX;
    public double HeaderRotY;
    public double HeaderRotZ;
    public double HeaderPosX;
    public double HeaderPosY;
    public double HeaderPosZ;
    public double Reserved01;
    public double Reserved02;
    public double Reserved03;
    public double Reserved04;
    public double Reserved05;
    public double Reserved06;
    public double Reserved07;
    public double Reserved08;
    public double Reserved09;
    public double Reserved10;
    public double Reserved11;
    public double Reserved12;
    public double Reserved13;
    public double Reserved14;
    public double Reserved15;
    public double Reserved16;
    public double Reserved17;
    public double Reserved18;
    public double Reserved19;
    public double Reserved20;
    public double Reserved21;
    public double Reserved22;
    public double Reserved23;
    public double Reserved24;
    public double Reserved25;
    public double Reserved26;
    public double Reserved27;
    public double Reserved28;
    public double Reserved29;
    public double Reserved30;
    public double Reserved31;
    public double Reserved32;
    public double Reserved33;
    /// <summary>
    /// With no padding, DataIndex sits at byte offset 320, right after the forty doubles.
    /// </summary>
    public uint DataIndex;
    public uint Reserved34;
}
