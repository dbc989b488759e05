/*
 * Kinematics and pose conversions for a six-leg platform described by StructureData. IK turns a
 * pose (three angles in degrees, then X, Y, Z) into six leg lengths and a 6×6 Jacobian. FK inverts
 * IK by Newton steps through that Jacobian, and StaticTorque multiplies its transpose by per-leg
 * forces. The transform helpers build 4×4 homogeneous matrices with IK's rotation layout and read
 * Euler angles back from the product. A separate group finds a planar hinge point by solving two
 * quadratics and keeping the single candidate with x>0 and y<0. All pose arrays are read at
 * indices 0–5 without length checks.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Single;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace MotionHost.Core.kinematic
{
    public static class StewartKinematic
    {
        private const float DegToRad = MathF.PI / 180f;
        private const float RadToDeg = 180f / MathF.PI;
        private const int MaxIterations = 50;

        /// <summary>
        /// Newton iteration: starts from pose p0 (angles in degrees, then X, Y, Z) and adjusts it
        /// until the IK leg lengths match legs within 0.01. After MaxIterations steps it stops, so
        /// unreachable lengths or a singular Jacobian give the last iterate, unmatched.
        /// </summary>
        public static float[] FK(StructureData sd, DenseVector legs, DenseVector p0)
        {
            // The first IK call supplies both the current lengths and the Jacobian for the first
            // step.
            float[] poArray = IK(sd, p0, out var Jacobian);
            DenseVector Erro_c = legs - (DenseVector)poArray;
            for (int iteration = 0; Erro_c.AbsoluteMaximum() > 0.01f && iteration < MaxIterations; iteration++)
            {
                // Solves J·step = residual with an explicit inverse on every iteration. Example:
                // if IK fell back to the identity Jacobian, the step equals the residual, so each
                // leg's shortfall is added directly to the pose entry at the same index.
                DenseVector step = (DenseVector)(Jacobian.Inverse() * Erro_c);
                // The rotational part of the step is in radians; the pose holds degrees.
                for (int k = 0; k < 3; k++) step[k] *= RadToDeg;
                // This is p0 = p0 + step, so only the local reference changes and the caller's
                // vector is left as the starting point.
                p0 += step;
                poArray = IK(sd, p0, out Jacobian);
                Erro_c = legs - (DenseVector)poArray;
            }
            return (float[])p0.ToArray();
        }

        /// <summary>
        /// Leg i is the distance from base point sd.ArrarA[i] to platform point R·sd.ArrarM[i] + D.
        /// Because D adds sd.NeutralHeight to Z, a pose of all zeros sits at the neutral height.
        /// The Jacobian comes back through out and is the identity if building it throws.
        /// </summary>
        public static float[] IK(StructureData sd, DenseVector pos, out Matrix<float> jacobian)
        {
            float[] array = new float[6];
            float cAph = pos[0];
            float cApj = pos[1];
            float cApk = pos[2];
            float cX = pos[3];
            float cY = pos[4];
            float cZ = pos[5];
            float aphRad = cAph * DegToRad;
            float apjRad = cApj * DegToRad;
            float apkRad = cApk * DegToRad;
            float cosApk = MathF.Cos(apkRad);
            float sinApk = MathF.Sin(apkRad);
            float cosApj = MathF.Cos(apjRad);
            float sinApj = MathF.Sin(apjRad);
            float cosAph = MathF.Cos(aphRad);
            float sinAph = MathF.Sin(aphRad);
            // Rotation built as Rz(pos[2]) * Ry(pos[1]) * Rx(pos[0]); the same layout is repeated
            // in RotationMatrix, StaticTorque and CreateTransformMatrix, so a change must be made in
            // all of them.
            DenseMatrix T0 = (DenseMatrix)DenseMatrix.OfArray(new float[3, 3]
            {
            { cosApk * cosApj, cosApk * sinApj * sinAph - sinApk * cosAph, cosApk * sinApj * cosAph + sinApk * sinAph },
            { sinApk * cosApj, sinApk * sinApj * sinAph + cosApk * cosAph, sinApk * sinApj * cosAph - cosApk * sinAph },
            { -sinApj, cosApj * sinAph, cosApj * cosAph }
            });
            // If anything here throws, the lengths written so far stay in array, and any not yet
            // reached remain 0.
            try
            {
                // Example: with NeutralHeight 500 and pos[5] = 10, the platform origin sits at
                // height 510.
                DenseVector D = new DenseVector(new float[3]
                {
                    cX,
                    cY,
                    cZ + sd.NeutralHeight
                });
                DenseVector[] dvProduct = new DenseVector[6];
                for (int j = 0; j < 6; j++)
                {
                    // These rotated but untranslated points also serve as the moment arms in the
                    // Jacobian's cross products.
                    dvProduct[j] = (DenseVector)(T0 * (Vector<float>)sd.ArrarM[j]);
                }
                DenseVector[] sd2 = new DenseVector[6];
                DenseVector[] cross = new DenseVector[6];
                for (int i = 0; i < 6; i++)
                {
                    DenseVector product = dvProduct[i] + D;
                    float q1_x = sd.ArrarA[i][0];
                    float q1_y = sd.ArrarA[i][1];
                    float q1_z = sd.ArrarA[i][2];
                    float p2_x = product[0];
                    float p2_y = product[1];
                    float p2_z = product[2];
                    float dx = p2_x - q1_x;
                    float dy = p2_y - q1_y;
                    float dz = p2_z - q1_z;
                    float dxSquared = dx * dx;
                    float dySquared = dy * dy;
                    float dzSquared = dz * dz;
                    float legLength = MathF.Sqrt(dxSquared + dySquared + dzSquared);
                    array[i] = legLength;
                    // A zero length gives infinity here rather than an exception, so the catch
                    // below does not cover that case.
                    float inverseLength = 1f / legLength;
                    float unitX = dx * inverseLength;
                    float unitY = dy * inverseLength;
                    float unitZ = dz * inverseLength;
                    sd2[i] = new DenseVector(new float[3] { unitX, unitY, unitZ });
                    // (R·m_i)×u_i is the rate at which leg i's length changes under a small
                    // rotation about each axis.
                    cross[i] = VectorCross(dvProduct[i], sd2[i]);
                }
                Vector<float>[] row = cross;
                DenseMatrix m1 = DenseMatrix.OfRowVectors(row);
                row = sd2;
                DenseMatrix m2 = DenseMatrix.OfRowVectors(row);

                // Append places m2's columns after m1's. Row i of the result is therefore
                // [(R·m_i)×u_i, u_i]: columns 0–2 pair with the three angles and columns 3–5 with
                // X, Y, Z, matching the pose order.
                jacobian = (DenseMatrix)m1.Append(m2);
            }
            catch (Exception)
            {
                jacobian = DenseMatrix.CreateIdentity(6);
            }
            return array;
        }

        /// <summary>
        /// Right-handed cross product a×b of the first three components. Example: (1,0,0)×(0,1,0)
        /// gives (0, 0, 1·1−0·0) = (0,0,1).
        /// </summary>
        public static DenseVector VectorCross(Vector<float> a, DenseVector b)
        {
            float x1 = a[0];
            float y1 = a[1];
            float z1 = a[2];
            float x2 = b[0];
            float y2 = b[1];
            float z2 = b[2];
            return new DenseVector(new float[3]
            {
                y1 * z2 - y2 * z1,
                x2 * z1 - x1 * z2,
                x1 * y2 - x2 * y1
            });
        }

        /// <summary>
        /// Returns the rotation matrix for three angles in degrees, in the same Z·Y·X order as IK.
        /// </summary>
        public static float[,] RotationMatrix(float[] pos)
        {
            // Only entries 0–2 are read, so a full six-element pose can be passed.
            float cX = pos[0];
            float cY = pos[1];
            float cZ = pos[2];
            float xRad = cX * DegToRad;
            float yRad = cY * DegToRad;
            float zRad = cZ * DegToRad;
            float cosZ = MathF.Cos(zRad);
            float sinZ = MathF.Sin(zRad);
            float cosY = MathF.Cos(yRad);
            float sinY = MathF.Sin(yRad);
            float cosX = MathF.Cos(xRad);
            float sinX = MathF.Sin(xRad);
            return new float[3, 3]
            {
                { cosZ * cosY, cosZ * sinY * sinX - sinZ * cosX, cosZ * sinY * cosX + sinZ * sinX },
                { sinZ * cosY, sinZ * sinY * sinX + cosZ * cosX, sinZ * sinY * cosX - cosZ * sinX },
                { -sinY, cosY * sinX, cosY * cosX }
            };
        }

        /// <summary>
        /// Rebuilds IK's geometry without a try/catch and returns Jᵀ·jointTor. Entries 0–2 are the
        /// moment Σ(R·m_i×u_i)·f_i about the platform origin, and entries 3–5 are the net force
        /// Σu_i·f_i.
        /// </summary>
        public static float[] StaticTorque(StructureData sd, DenseVector pos, DenseVector jointTor)
        {
            float cAph = pos[0];
            float cApj = pos[1];
            float cApk = pos[2];
            float X = pos[3];
            float Y = pos[4];
            float Z = pos[5];
            float aphRad = cAph * DegToRad;
            float apjRad = cApj * DegToRad;
            float apkRad = cApk * DegToRad;
            float cosApk = MathF.Cos(apkRad);
            float sinApk = MathF.Sin(apkRad);
            float cosApj = MathF.Cos(apjRad);
            float sinApj = MathF.Sin(apjRad);
            float cosAph = MathF.Cos(aphRad);
            float sinAph = MathF.Sin(aphRad);
            float[,] rotationMatrix = new float[3, 3]
            {
                { cosApk * cosApj, cosApk * sinApj * sinAph - sinApk * cosAph, cosApk * sinApj * cosAph + sinApk * sinAph },
                { sinApk * cosApj, sinApk * sinApj * sinAph + cosApk * cosAph, sinApk * sinApj * cosAph - cosApk * sinAph },
                { -sinApj, cosApj * sinAph, cosApj * cosAph }
            };
            DenseVector center = new DenseVector(new float[3] { X, Y, Z + sd.NeutralHeight });
            DenseMatrix T0 = (DenseMatrix)DenseMatrix.OfArray(rotationMatrix);
            DenseVector[] globalCoordinator = new DenseVector[6];
            DenseVector[] sd2 = new DenseVector[6];
            DenseVector[] cross = new DenseVector[6];
            float[] array = new float[6];
            for (int i = 0; i < 6; i++)
            {
                globalCoordinator[i] = (DenseVector)(T0 * (Vector<float>)sd.ArrarM[i] + (Vector<float>)center);
                array[i] = MathF.Sqrt(MathF.Pow(sd.ArrarA[i][0] - globalCoordinator[i][0], 2f) + MathF.Pow(sd.ArrarA[i][1] - globalCoordinator[i][1], 2f) + MathF.Pow(sd.ArrarA[i][2] - globalCoordinator[i][2], 2f));
                // This unit vector points from the base point toward the platform point, the same
                // direction IK uses.
                sd2[i] = (DenseVector)((globalCoordinator[i] - sd.ArrarA[i]) / array[i]);
                cross[i] = VectorCross(T0 * (Vector<float>)sd.ArrarM[i], sd2[i]);
            }
            Vector<float>[] row = cross;
            DenseMatrix m1 = DenseMatrix.OfRowVectors(row);
            row = sd2;
            DenseMatrix m2 = DenseMatrix.OfRowVectors(row);
            DenseMatrix m3 = (DenseMatrix)m1.Append(m2);
            // Example: six equal forces f on legs whose unit vectors are all (0,0,1) give entries
            // 3–5 of (0,0,6f).
            DenseMatrix transposed = (DenseMatrix)m3.Transpose();
            
            Vector<float> jointTorMatrix = jointTor;
            Vector<float> staticTorque = transposed * jointTorMatrix;
            return staticTorque.ToArray();
        }
        /// <summary>
        /// Expresses the pose in the frame given by RRP through the similarity product
        /// inv(T2)·T1·T2, then reads angles and translation back from the result.
        /// </summary>
        public static float[] CoordinateTransform(float[] pos_original, float[] RRP)
        {
            Matrix4x4 T1 = CreateTransformMatrix(
                pos_original[0] * DegToRad,
                pos_original[1] * DegToRad,
                pos_original[2] * DegToRad,
                pos_original[3],
                pos_original[4],
                pos_original[5]
            );

            Matrix4x4 T2 = CreateTransformMatrix(
                RRP[0] * DegToRad,
                RRP[1] * DegToRad,
                RRP[2] * DegToRad,
                RRP[3],
                RRP[4],
                RRP[5]
            );

            // The bool from Invert is not checked; a rotation-plus-translation matrix has
            // determinant 1, so the inverse exists.
            Matrix4x4.Invert(T2, out Matrix4x4 invT2);
            // Example: with RRP all zeros, T2 is the identity, so the result equals T1 and the
            // input pose comes back unchanged.
            Matrix4x4 transformed = invT2 * T1 * T2;

            // Extraction for the Z·Y·X layout. M32/M33 give X, and −M31 over the magnitude of
            // (M32, M33) gives Y in [−90°, 90°]. M21/M11 give Z. Near Y = ±90° both pairs approach
            // zero, so X and Z become ill-defined.
            float x = MathF.Atan2(transformed.M32, transformed.M33);
            float y = MathF.Atan2(-transformed.M31, MathF.Sqrt(transformed.M32 * transformed.M32 + transformed.M33 * transformed.M33));
            float z = MathF.Atan2(transformed.M21, transformed.M11);
            return new float[] { x * RadToDeg, y * RadToDeg, z * RadToDeg, transformed.M14, transformed.M24, transformed.M34 };
        }

        /// <summary>
        /// Takes radians, unlike the public methods, which take degrees. The rotation fills the
        /// upper-left 3×3 and the translation fills M14, M24, M34, so the matrix acts on column
        /// vectors.
        /// </summary>
        private static Matrix4x4 CreateTransformMatrix(float txRad, float tyRad, float tzRad, float px, float py, float pz)
        {
            float cos_tz = MathF.Cos(tzRad);
            float sin_tz = MathF.Sin(tzRad);
            float cos_ty = MathF.Cos(tyRad);
            float sin_ty = MathF.Sin(tyRad);
            float cos_tx = MathF.Cos(txRad);
            float sin_tx = MathF.Sin(txRad);

            return new Matrix4x4(
                cos_tz * cos_ty, cos_tz * sin_ty * sin_tx - sin_tz * cos_tx, cos_tz * sin_ty * cos_tx + sin_tz * sin_tx, px,
                sin_tz * cos_ty, sin_tz * sin_ty * sin_tx + cos_tz * cos_tx, sin_tz * sin_ty * cos_tx - cos_tz * sin_tx, py,
                -sin_ty, cos_ty * sin_tx, cos_ty * cos_tx, pz,
                0f, 0f, 0f, 1f
            );
        }

        /// <summary>
        /// Same product as CoordinateTransform using MathNet matrices. It reads angles with
        /// single-argument Atan, whose results lie in (−90°, 90°). Example: an X rotation of 120°
        /// gives atan(0.866/−0.5) = −60°.
        /// </summary>
        public static float[] CoordinateTransformOld(DenseVector pos_original, DenseVector RRP)
        {
            Matrix<float> matrix;
            {
                float radX = pos_original[0] * DegToRad;
                float radY = pos_original[1] * DegToRad;
                float radZ = pos_original[2] * DegToRad;
                float cos_tz = MathF.Cos(radZ);
                float sin_tz = MathF.Sin(radZ);
                float cos_ty = MathF.Cos(radY);
                float sin_ty = MathF.Sin(radY);
                float cos_tx = MathF.Cos(radX);
                float sin_tx = MathF.Sin(radX);
                matrix = DenseMatrix.OfArray(new float[4, 4]
                {
                    { cos_tz * cos_ty, cos_tz * sin_ty * sin_tx - sin_tz * cos_tx, cos_tz * sin_ty * cos_tx + sin_tz * sin_tx, pos_original[3] },
                    { sin_tz * cos_ty, sin_tz * sin_ty * sin_tx + cos_tz * cos_tx, sin_tz * sin_ty * cos_tx - cos_tz * sin_tx, pos_original[4] },
                    { -sin_ty, cos_ty * sin_tx, cos_ty * cos_tx, pos_original[5] },
                    { 0f, 0f, 0f, 1f }
                });
            }

            Matrix<float> RRPMatrix;
            {
                float radX = RRP[0] * DegToRad;
                float radY = RRP[1] * DegToRad;
                float radZ = RRP[2] * DegToRad;
                float cos_tz = MathF.Cos(radZ);
                float sin_tz = MathF.Sin(radZ);
                float cos_ty = MathF.Cos(radY);
                float sin_ty = MathF.Sin(radY);
                float cos_tx = MathF.Cos(radX);
                float sin_tx = MathF.Sin(radX);
                RRPMatrix = DenseMatrix.OfArray(new float[4, 4]
                {
                    { cos_tz * cos_ty, cos_tz * sin_ty * sin_tx - sin_tz * cos_tx, cos_tz * sin_ty * cos_tx + sin_tz * sin_tx, RRP[3] },
                    { sin_tz * cos_ty, sin_tz * sin_ty * sin_tx + cos_tz * cos_tx, sin_tz * sin_ty * cos_tx - cos_tz * sin_tx, RRP[4] },
                    { -sin_ty, cos_ty * sin_tx, cos_ty * cos_tx, RRP[5] },
                    { 0f, 0f, 0f, 1f }
                });
            }

            Matrix<float> result = RRPMatrix.Inverse() * matrix * RRPMatrix;

            float rotX = MathF.Atan(result[2, 1] / result[2, 2]);
            float rotY = MathF.Atan(-1f * result[2, 0] / MathF.Sqrt(result[2, 1] * result[2, 1] + result[2, 2] * result[2, 2]));
            float rotZ = MathF.Atan(result[1, 0] / result[0, 0]);

            return new float[]
            {
                rotX * (180f / MathF.PI),
                rotY * (180f / MathF.PI),
                rotZ * (180f / MathF.PI),
                result[0, 3], result[1, 3], result[2, 3]
            };
        }

        /// <summary>
        /// Computes inv(Tn)·T, the pose as seen from the new neutral frame. Example: when
        /// pos_original equals newNeutral, the product is the identity and all six outputs are zero
        /// up to rounding.
        /// </summary>
        public static float[] NewNeutralTransform(float[] pos_original, float[] newNeutral)
        {
            Matrix4x4 T = CreateTransformMatrix(
                pos_original[0] * DegToRad,
                pos_original[1] * DegToRad,
                pos_original[2] * DegToRad,
                pos_original[3], pos_original[4], pos_original[5]
            );

            Matrix4x4 Tn = CreateTransformMatrix(
                newNeutral[0] * DegToRad,
                newNeutral[1] * DegToRad,
                newNeutral[2] * DegToRad,
                newNeutral[3], newNeutral[4], newNeutral[5]
            );

            Matrix4x4.Invert(Tn, out Matrix4x4 invTn);
            Matrix4x4 result = invTn * T;

            float x = MathF.Atan2(result.M32, result.M33);
            float y = MathF.Atan2(-result.M31, MathF.Sqrt(result.M32 * result.M32 + result.M33 * result.M33));
            float z = MathF.Atan2(result.M21, result.M11);
            return new float[] { x * RadToDeg, y * RadToDeg, z * RadToDeg, result.M14, result.M24, result.M34 };
        }

        /// <summary>
        /// Uses the rigid-transform identity inv([R t; 0 1]) = [Rᵀ −Rᵀt; 0 1]. This holds only when
        /// the upper-left 3×3 block is a pure rotation.
        /// </summary>
        public static Matrix FastInverseHomogeneousMatrix(Matrix T)
        {
            Matrix<float> R = T.SubMatrix(0, 3, 0, 3);
            Matrix<float> t = T.SubMatrix(0, 3, 3, 1);
            Matrix<float> R_T = R.Transpose();
            Matrix<float> t_new = -R_T * t;

            // Starting from the identity supplies the bottom row 0 0 0 1; only the two sub-blocks
            // are overwritten.
            DenseMatrix T_inv = (DenseMatrix)DenseMatrix.CreateIdentity(4);

            T_inv.SetSubMatrix(0, 0, R_T);
            T_inv.SetSubMatrix(0, 3, t_new);
            
            return T_inv;
        }

        /// <summary>
        /// Treats entries 0–2 as a plain vector rather than Euler angles and applies the inverse
        /// RRP rotation; entries 3–5 are copied unchanged. Example: with RRP = (0,0,90), (1,0,0)
        /// becomes (0,−1,0).
        /// </summary>
        public static float[] ProjectRotationVector(float[] pos_original, float[] RRP)
        {
            var v_original = new System.Numerics.Vector3(pos_original[0], pos_original[1], pos_original[2]);
            float RRPX = RRP[0] * DegToRad;
            float RRPY = RRP[1] * DegToRad;
            float RRPZ = RRP[2] * DegToRad;
            float cos_x = MathF.Cos(RRPX);
            float sin_x = MathF.Sin(RRPX);
            float cos_y = MathF.Cos(RRPY);
            float sin_y = MathF.Sin(RRPY);
            float cos_z = MathF.Cos(RRPZ);
            float sin_z = MathF.Sin(RRPZ);
            var mRRP = new System.Numerics.Matrix4x4(
                cos_z * cos_y, cos_z * sin_y * sin_x - sin_z * cos_x, cos_z * sin_y * cos_x + sin_z * sin_x, 0f,
                sin_z * cos_y, sin_z * sin_y * sin_x + cos_z * cos_x, sin_z * sin_y * cos_x - cos_z * sin_x, 0f,
                -sin_y, cos_y * sin_x, cos_y * cos_x, 0f,
                0f, 0f, 0f, 1f
            );
            System.Numerics.Matrix4x4.Invert(mRRP, out var invMRRP);
            // Vector3.Transform uses row-vector convention, so with this column-layout matrix it
            // applies the transpose of mRRP, which for a rotation is invMRRP itself.
            var v_transformed = System.Numerics.Vector3.Transform(v_original, mRRP);

            return new[]
            {
                v_transformed.X, v_transformed.Y, v_transformed.Z,
                pos_original[3], pos_original[4], pos_original[5]
            };
        }

        // ------------------------------------------------------------
        // leg config solver
        // -------------------------------------------------------------
        // 假设：
        // l1 = 短腿：aP = l1/2（平台定位中点）到 A（最靠内侧的点）
        // l2 = 长腿：A → B（连接杆长度）
        public static System.Numerics.Vector2 GetHingePoint(double shortSide, double longSide)
        {
            // Fixes the angle at −120°, which SolveUniqueA also uses as its default.
            return SolveUniqueA(shortSide, longSide, -120.0);
        }
        /// <summary>
        /// With −120° and a = l1/2, the candidates at x = a are y = (l2−a)/√3 and y = −(a+l2)/√3.
        /// If l2 &lt; a, both are negative and the call throws. Example: l1 = 2 and l2 = 2 give a =
        /// 1 and return (1, −1.732).
        /// </summary>
        public static System.Numerics.Vector2 SolveUniqueA(double l1, double l2, double angleDeg = -120.0)
        {
            // 基本校验（不强制三角形成立，因为退化很常见）
            if (l1 <= 0) throw new ArgumentOutOfRangeException(nameof(l1), "l1 必须 > 0。");
            // l2 = 0 is accepted; each quadratic then has a double root, leaving one candidate per
            // x.
            if (l2 < 0) throw new ArgumentOutOfRangeException(nameof(l2), "l2 必须 >= 0。");

            var candidates = SolveAllCandidates(l1, l2, angleDeg);

            // The inequalities are strict, so a candidate on an axis is rejected. Example: at
            // −120° with l2 = a, the root y = 0 is dropped.
            var filtered = candidates
                .Where(p => p.X > 0f && p.Y < 0f)
                .ToList();

            if (filtered.Count == 0)
                throw new InvalidOperationException("在约束 x>0 且 y<0 下无解。");

            if (filtered.Count > 1)
                throw new InvalidOperationException($"在约束 x>0 且 y<0 下出现多个解（{filtered.Count} 个），输入可能退化或需更严格容差。");

            return filtered[0];
        }
        /// <summary>
        /// 求出不加约束时的候选解（通常 4 个：x=±x0 各 2 个），然后你再按约束过滤。
        /// </summary>
        public static List<System.Numerics.Vector2> SolveAllCandidates(double l1, double l2, double angleDeg)
        {
            // Candidates are sought only on the vertical lines x = a and x = −a.
            double a = l1 / 2.0;

            double theta = angleDeg * Math.PI / 180.0;
            double C = Math.Cos(theta);
            double S = Math.Sin(theta);

            // E simplifies to 2(1 − cos θ), which is zero only at multiples of 360°; at −120°, E =
            // 3.
            double E = S * S + (C - 1.0) * (C - 1.0);
            double F = -4.0 * S * a;
            double G = 2.0 * a * a * (C + 1.0) - l2 * l2;

            if (Math.Abs(E) < 1e-12)
                throw new InvalidOperationException("角度过于接近 0°/360°，方程退化。");

            var raw = new List<System.Numerics.Vector2>(4);
            raw.AddRange(SolveForGivenX(x: a, A: E, B: F, C: G, eps: 1e-12));
            // Negating the linear term negates both roots, so the −a candidates are the a
            // candidates reflected through the origin.
            raw.AddRange(SolveForGivenX(x: -a, A: E, B: -F, C: G, eps: 1e-12));

            // 去重：用一个小阈值把重复的解合并掉
            var unique = new List<System.Numerics.Vector2>();
            foreach (var p in raw)
            {
                bool dup = unique.Any(q => System.Numerics.Vector2.Distance(p, q) < 1e-5f);
                if (!dup) unique.Add(p);
            }
            return unique;
        }

        /// <summary>
        /// 固定 x 时解 quadratic，对 y 求解。
        /// </summary>
        private static IEnumerable<System.Numerics.Vector2> SolveForGivenX(double x, double A, double B, double C, double eps)
        {
            // D = B^2 - 4AC
            double D = B * B - 4.0 * A * C;

            // 允许 tiny negative 被数值误差吃掉
            if (D < -eps) yield break;
            // With the caller's coefficients, D works out to 4·E·l2² because the S²a² terms
            // cancel. It is therefore negative only through rounding and zero exactly when l2 = 0.
            if (D < 0) D = 0;

            double s = Math.Sqrt(D);
            // A is the caller's E, already checked to be non-zero.
            double y1 = (-B + s) / (2.0 * A);
            double y2 = (-B - s) / (2.0 * A);

            yield return new System.Numerics.Vector2((float)x, (float)y1);

            // 当 D≈0 时，两个解几乎相同，去掉第二个
            if (Math.Abs(y2 - y1) > 1e-9)
                yield return new System.Numerics.Vector2((float)x, (float)y2);
        }

    }
}
