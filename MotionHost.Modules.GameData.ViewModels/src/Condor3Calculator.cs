/*
 * Turns one text packet of key=value lines into a DataToHost sample. Angles and rates arrive in
 * radians and are converted to degrees. Yaw rate is derived from successive yaw angles. The world
 * velocity is rotated into the aircraft frame, and sway, surge and heave acceleration are then
 * derived from successive velocities. All derived values are timed by one internal stopwatch, so
 * Reset must clear the helpers and restart that clock together.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.Numerics;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public class Condor3Calculator
{
    /// <summary>
    /// 180 divided by pi, used to turn radians into degrees.
    /// </summary>
    private const float RadToDeg = 57.295776f;
    /// <summary>
    /// These helpers keep state between calls, so ParseQuaternion must be fed packets in arrival
    /// order from a single source.
    /// </summary>
    private readonly AngularRateCalculator _yawRateCalculator = new AngularRateCalculator(AngularRateCalculator.AngleRange.ZeroTo360, 10);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorX = new MultiFrameAccelerationCalculator(30);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorY = new MultiFrameAccelerationCalculator(30);
    private readonly MultiFrameAccelerationCalculator _accelerationCalculatorZ = new MultiFrameAccelerationCalculator(30);
    private readonly System.Diagnostics.Stopwatch _stopwatch = Stopwatch.StartNew();

    /// <summary>
    /// Each key includes its '=', so "pitch=" cannot match a "pitchrate=" line and "yaw=" cannot
    /// match a "yawrate=" line.
    /// </summary>
    private static readonly byte[] TimeKey = "time="u8.ToArray();
    private static readonly byte[] VxKey = "vx="u8.ToArray();
    private static readonly byte[] VyKey = "vy="u8.ToArray();
    private static readonly byte[] VzKey = "vz="u8.ToArray();
    private static readonly byte[] YawKey = "yaw="u8.ToArray();
    private static readonly byte[] PitchKey = "pitch="u8.ToArray();
    private static readonly byte[] BankKey = "bank="u8.ToArray();
    private static readonly byte[] RollRateKey = "rollrate="u8.ToArray();
    private static readonly byte[] PitchRateKey = "pitchrate="u8.ToArray();
    private static readonly byte[] YawRateKey = "yawrate="u8.ToArray();

    public DataToHost ParseQuaternion(ReadOnlySpan<byte> data)
    {
        // A missing key leaves its value at zero, a repeated key keeps its last value, and unknown
        // lines are ignored.
        DataToHost dataSrc = new DataToHost();
        int startIndex = 0;
        float vx = 0, vy = 0, vz = 0, yaw = 0, pitch = 0, bank = 0;

        while (startIndex < data.Length)
        {
            int newLineIndex = data.Slice(startIndex).IndexOf((byte)'\n');
            // The last line may lack a newline; it then runs to the end of the data, and
            // startIndex moves one past Length, which ends the loop. For example, "vx=1" has
            // length 4, so the line spans 0..4 and startIndex becomes 5.
            if (newLineIndex == -1)
            {
                newLineIndex = data.Length - startIndex;
            }

            var lineSpan = data.Slice(startIndex, newLineIndex);
            startIndex += newLineIndex + 1;

            if (lineSpan.StartsWith(TimeKey))
            {
                dataSrc.Time = ParseFloat(lineSpan.Slice(TimeKey.Length));
            }
            else if (lineSpan.StartsWith(VxKey))
            {
                vx = ParseFloat(lineSpan.Slice(VxKey.Length));
            }
            else if (lineSpan.StartsWith(VyKey))
            {
                vy = ParseFloat(lineSpan.Slice(VyKey.Length));
            }
            else if (lineSpan.StartsWith(VzKey))
            {
                vz = ParseFloat(lineSpan.Slice(VzKey.Length));
            }
            else if (lineSpan.StartsWith(RollRateKey))
            {
                dataSrc.RollRate = ParseFloat(lineSpan.Slice(RollRateKey.Length)) * RadToDeg;
            }
            else if (lineSpan.StartsWith(PitchRateKey))
            {
                dataSrc.PitchRate = ParseFloat(lineSpan.Slice(PitchRateKey.Length)) * RadToDeg;
            }
            else if (lineSpan.StartsWith(YawKey))
            {
                yaw = ParseFloat(lineSpan.Slice(YawKey.Length));
            }
            else if (lineSpan.StartsWith(PitchKey))
            {
                pitch = ParseFloat(lineSpan.Slice(PitchKey.Length));
            }
            else if (lineSpan.StartsWith(BankKey))
            {
                // Bank is negated here, so both the Roll output and the frame transform use the
                // negated value.
                bank = -ParseFloat(lineSpan.Slice(BankKey.Length));
            }
        }

        dataSrc.Pitch = pitch * RadToDeg;
        dataSrc.Roll = bank * RadToDeg;
        // The heading is mirrored: a yaw of pi/2 rad is 90 degrees and is stored as 270.
        dataSrc.Yaw = 360 - yaw * RadToDeg;

        // Seconds since construction or the last Reset; for example, 1500 ms gives 1.5.
        double timeSeconds = _stopwatch.ElapsedMilliseconds / 1000.0;
        dataSrc.YawRate = (float)_yawRateCalculator.CalculateAngularRate(dataSrc.Yaw, timeSeconds);


        // 4. 转换到飞机坐标系
        Vector3 velocityPlane = TransformToVehicleCoordinates(new Vector3(vx, vy, vz), yaw, pitch, bank);
        // The outputs are not in X,Y,Z order: sway takes the transformed Z, surge Y and heave X.
        // Calculator X is fed sway, Y is fed surge and Z is fed heave.
        dataSrc.VelocitySway = velocityPlane.Z;
        dataSrc.VelocitySurge = velocityPlane.Y;
        dataSrc.VelocityHeave = velocityPlane.X;

        dataSrc.AccSway = (float)_accelerationCalculatorX.CalculateAcceleration(timeSeconds, dataSrc.VelocitySway);
        dataSrc.AccSurge = (float)_accelerationCalculatorY.CalculateAcceleration(timeSeconds, dataSrc.VelocitySurge);
        dataSrc.AccHeave = (float)_accelerationCalculatorZ.CalculateAcceleration(timeSeconds, dataSrc.VelocityHeave);
        return dataSrc;
    }

    public void Reset()
    {
        // Restarting the stopwatch together with the helpers keeps their stored times and the new
        // timestamps counted from the same zero.
        _yawRateCalculator.Reset();
        _accelerationCalculatorX.Reset();
        _accelerationCalculatorY.Reset();
        _accelerationCalculatorZ.Reset();
        _stopwatch.Restart();
    }

    /// <summary>
    /// 解析UTF-8字节数据到 float
    /// </summary>
    private static float ParseFloat(ReadOnlySpan<byte> valueSpan)
    {
        // A value that fails to parse comes back as zero; bytes after the number, such as a
        // trailing carriage return, are ignored.
        Utf8Parser.TryParse(valueSpan, out float value, out _);
        return value;
    }

    /// <summary>
    /// 计算旋转矩阵的逆矩阵
    /// </summary>
    /// <param name="yaw">偏航角（rad）- Z轴旋转</param>
    /// <param name="pitch">俯仰角（rad）- Y轴旋转</param>
    /// <param name="roll">滚转角（rad）- X轴旋转</param>
    private static Vector3 TransformToVehicleCoordinates(Vector3 worldVelocity, float yaw, float pitch, float roll)
    {
        // Projects the world velocity onto three matrix columns: the third column gives x, the
        // first gives y and the second gives z. With all angles zero the columns are (0,1,0),
        // (-1,0,0) and (0,0,-1), so velocity (vx,vy,vz) becomes x = -vz, y = vy, z = -vx.
        Matrix4x4 worldToBody = CalculateRotationMatrix(yaw, pitch, roll);
        Vector3 axisX = new Vector3(worldToBody.M13, worldToBody.M23, worldToBody.M33);
        Vector3 axisY = new Vector3(worldToBody.M11, worldToBody.M21, worldToBody.M31);
        Vector3 axisZ = new Vector3(worldToBody.M12, worldToBody.M22, worldToBody.M32);
        float x = Vector3.Dot(worldVelocity, axisX);
        float y = Vector3.Dot(worldVelocity, axisY);
        float z = Vector3.Dot(worldVelocity, axisZ);
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Builds the rotation from yaw, pitch and roll in radians. Only the upper 3x3 block is used;
    /// the last row and column are identity padding of Matrix4x4.
    /// </summary>
    private static Matrix4x4 CalculateRotationMatrix(float yaw, float pitch, float roll)
    {
        float cy = MathF.Cos(yaw);
        float sy = MathF.Sin(yaw);
        float cp = MathF.Cos(pitch);
        float sp = MathF.Sin(pitch);
        float cr = MathF.Cos(roll);
        float sr = MathF.Sin(roll);

        return new Matrix4x4(
            -sy * cp, -sy * sp * sr - cy * cr, -sy * sp * cr + cy * sr, 0,
            cy * cp, cy * sp * sr - sy * cr, cy * sp * cr + sy * sr, 0,
            sp, -cp * sr, -cp * cr, 0,
            0, 0, 0, 1);
    }
}
