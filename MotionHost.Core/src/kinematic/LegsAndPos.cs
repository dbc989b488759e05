/*
 * Holds a leg-length float array alongside a pose float array.
 */
using MathNet.Numerics.LinearAlgebra.Single;

namespace MotionHost.Core.kinematic;
public record LegsAndPos(float[] legs, float[] p0);
