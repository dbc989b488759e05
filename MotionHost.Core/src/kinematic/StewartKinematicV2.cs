/*
 * Solves inverse and forward kinematics for a six-leg platform built from StructureData. IK maps a
 * pose (three angles in degrees, then three translations) to six leg lengths plus a 6x6 Jacobian.
 * FK takes Newton steps from a guess, solving that Jacobian against the leg error and re-running
 * IK until every leg is within tolerance or 50 steps pass. Every public call overwrites the
 * FkWorkspace it is given, so one workspace cannot serve two calls at once.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;

namespace MotionHost.Core.kinematic;

public static class StewartKinematicV2
{
    /// <summary>
    /// Buffers reused by every call. Each DenseVector is built over its float array, so writes to
    /// PoseBuf, DeltaLBuf or TwistBuf are what PoseVec, DeltaLVec and TwistVec read.
    /// </summary>
    public sealed class FkWorkspace
    {
        internal readonly DenseVector PoseVec;
        internal readonly DenseVector DeltaLVec;
        internal readonly DenseVector TwistVec;
        internal readonly Matrix<float> Jac = Matrix<float>.Build.Dense(6, 6);
        internal readonly float[] L0 = new float[6];
        internal readonly float[] L1 = new float[6];
        internal readonly float[] PoseBuf = new float[6];
        internal readonly float[] DeltaLBuf = new float[6];
        internal readonly float[] TwistBuf = new float[6];

        public FkWorkspace()
        {
            PoseVec = new DenseVector(PoseBuf);
            DeltaLVec = new DenseVector(DeltaLBuf);
            TwistVec = new DenseVector(TwistBuf);
        }
    }

    private const float DegToRad = 0.01745329252f;
    private const float RadToDeg = 57.295776f;
    private const float LegTolerance = 0.001f;
    private const int MaxIterations = 50;
    /// <summary>
    /// Caps on each angle and translation change per step. A computed yaw change of 0.2 rad (11.46
    /// degrees) is applied as 5.
    /// </summary>
    private const float MaxRotStepDeg = 5f;
    private const float MaxTransStepMm = 10f;

    /// <summary>
    /// p0 is the starting guess and decides which solution Newton reaches. The result is a copy of
    /// PoseBuf, returned whether or not the tolerance was met, so callers can confirm it with
    /// Reproduces.
    /// </summary>
    public static float[] FK(StructureData sd, float[] targetLegs, DenseVector p0, FkWorkspace ws)
    {
        for (var i = 0; i < 6; i++) ws.PoseBuf[i] = p0[i];

        IK(sd, ws.PoseVec, ws.L0, ws.Jac);
        for (var i = 0; i < 6; i++) ws.DeltaLBuf[i] = targetLegs[i] - ws.L0[i];

        int iter;
        for (iter = 0; AbsMax(ws.DeltaLBuf) > LegTolerance && iter < MaxIterations; iter++)
        {
            // Finds the twist that closes the leg error to first order: Jacobian times twist
            // equals the leg deltas.
            ws.Jac.Solve(ws.DeltaLVec, ws.TwistVec);

            var r0 = ws.PoseBuf[2] * DegToRad;
            var p0r = ws.PoseBuf[1] * DegToRad;
            var sR = MathF.Sin(r0);
            var cR = MathF.Cos(r0);
            var sP = MathF.Sin(p0r);
            var cP = MathF.Cos(p0r);

            var wx = ws.TwistBuf[0];
            var wy = ws.TwistBuf[1];
            var wz = ws.TwistBuf[2];

            // Converts the angular velocity to rates of the three pose angles in IK's Rz·Ry·Rx
            // order. The division by the cosine of pose[1] means this is only defined away from
            // ±90 degrees on that angle.
            var rollRate = (cR * wx + sR * wy) / cP;
            var pitchRate = -sR * wx + cR * wy;
            var yawRate = wz + sP * rollRate;

            ws.PoseBuf[0] += Math.Clamp(rollRate * RadToDeg, -MaxRotStepDeg, MaxRotStepDeg);
            ws.PoseBuf[1] += Math.Clamp(pitchRate * RadToDeg, -MaxRotStepDeg, MaxRotStepDeg);
            ws.PoseBuf[2] += Math.Clamp(yawRate * RadToDeg, -MaxRotStepDeg, MaxRotStepDeg);
            ws.PoseBuf[3] += Math.Clamp(ws.TwistBuf[3], -MaxTransStepMm, MaxTransStepMm);
            ws.PoseBuf[4] += Math.Clamp(ws.TwistBuf[4], -MaxTransStepMm, MaxTransStepMm);
            ws.PoseBuf[5] += Math.Clamp(ws.TwistBuf[5], -MaxTransStepMm, MaxTransStepMm);

            // Recomputes lengths and the Jacobian at the new pose so the next Solve linearises
            // around it.
            IK(sd, ws.PoseVec, ws.L1, ws.Jac);
            for (var i = 0; i < 6; i++) ws.DeltaLBuf[i] = targetLegs[i] - ws.L1[i];
        }

        return ws.PoseBuf.ToArray();
    }

    public static bool Reproduces(StructureData sd, float[] targetLegs, float[] pose, FkWorkspace ws, float tolerance = 0.1f)
    {
        for (var i = 0; i < 6; i++) ws.PoseBuf[i] = pose[i];
        IK(sd, ws.PoseVec, ws.L1, ws.Jac);
        for (var i = 0; i < 6; i++)
        {
            // Written as a negated <= so that a NaN length counts as a mismatch.
            if (!(MathF.Abs(targetLegs[i] - ws.L1[i]) <= tolerance)) return false;
        }

        return true;
    }

    public static int BranchSign(StructureData sd, float[] pose, FkWorkspace ws)
    {
        for (var i = 0; i < 6; i++) ws.PoseBuf[i] = pose[i];
        IK(sd, ws.PoseVec, ws.L1, ws.Jac);
        // Zero means the Jacobian is singular at this pose. Poses on opposite sides of a singular
        // configuration give opposite signs.
        var det = (float)ws.Jac.Determinant();
        return det > 0f ? 1 : det < 0f ? -1 : 0;
    }

    /// <summary>
    /// Returns the largest absolute entry, or 0 for an empty array. NaN entries never exceed m, so
    /// they are skipped.
    /// </summary>
    private static float AbsMax(float[] v)
    {
        float m = 0;
        for (var i = 0; i < v.Length; i++)
        {
            var a = MathF.Abs(v[i]);
            if (a > m) m = a;
        }

        return m;
    }

    /// <summary>
    /// Writes the six lengths into legs and fills jacobian in place. pos[5] is measured from
    /// NeutralHeight, so z = 0 is the neutral height.
    /// </summary>
    public static void IK(StructureData sd, DenseVector pos, float[] legs, Matrix<float> jacobian)
    {
        var apk = pos[0] * DegToRad;
        var apl = pos[1] * DegToRad;
        var apm = pos[2] * DegToRad;
        var xP = pos[3];
        var yP = pos[4];
        var zP = pos[5] + sd.NeutralHeight;

        var cA = MathF.Cos(apm);
        var sA = MathF.Sin(apm);
        var cB = MathF.Cos(apl);
        var sB = MathF.Sin(apl);
        var cC = MathF.Cos(apk);
        var sC = MathF.Sin(apk);

        // Rotation matrix Rz(pos[2])·Ry(pos[1])·Rx(pos[0]).
        var r00 = cA * cB;
        var r01 = cA * sB * sC - sA * cC;
        var r02 = cA * sB * cC + sA * sC;
        var r10 = sA * cB;
        var r11 = sA * sB * sC + cA * cC;
        var r12 = sA * sB * cC - cA * sC;
        var r20 = -sB;
        var r21 = cB * sC;
        var r22 = cB * cC;

        for (var i = 0; i < 6; i++)
        {
            var mX = sd.ArrarM[i][0];
            var mY = sd.ArrarM[i][1];
            var mZ = sd.ArrarM[i][2];

            var rx = r00 * mX + r01 * mY + r02 * mZ;
            var ry = r10 * mX + r11 * mY + r12 * mZ;
            var rz = r20 * mX + r21 * mY + r22 * mZ;

            var px = rx + xP;
            var py = ry + yP;
            var pz = rz + zP;

            var ax = px - sd.ArrarA[i][0];
            var ay = py - sd.ArrarA[i][1];
            var az = pz - sd.ArrarA[i][2];

            var len = MathF.Sqrt(ax * ax + ay * ay + az * az);
            legs[i] = len;

            var invLen = 1f / len;
            var uX = ax * invLen;
            var uY = ay * invLen;
            var uZ = az * invLen;

            // Row i is [r × u, u], so a twist with angular velocity w and velocity v changes leg i
            // at the rate u·(w × r) + u·v.
            var tmx = ry * uZ - rz * uY;
            var tmy = rz * uX - rx * uZ;
            var tmz = rx * uY - ry * uX;

            jacobian[i, 0] = tmx;
            jacobian[i, 1] = tmy;
            jacobian[i, 2] = tmz;
            jacobian[i, 3] = uX;
            jacobian[i, 4] = uY;
            jacobian[i, 5] = uZ;
        }
    }
}
