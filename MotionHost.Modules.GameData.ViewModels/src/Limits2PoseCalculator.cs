/*
 * Decodes a telemetry message, made of a 9-byte header and 19 four-byte payload fields, into a
 * DataToHost pose. CalculatePose reverses the byte order of the header's message type and of every
 * payload word. It rejects anything that is not a Telemetry message or that repeats the previous
 * rendered frame number. It then converts the rotation quaternion to degrees, derives angular
 * rates against an internal stopwatch and removes gravity from the reported G-forces. State from
 * the previous call drives duplicate detection and rate timing; Reset clears it so the next
 * message is handled as the first.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels;

public class Limits2PoseCalculator
{
    /// <summary>
    /// With Pack = 1 the header is exactly 1 + 2 + 4 + 2 = 9 bytes, matching the ..9 slice in
    /// CalculatePose.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MessageHeader
    {
        public byte MessageStart;
        public MessageID MessageTypeID;
        public uint RequestID;
        public ushort DataSize;
    }

    /// <summary>
    /// Holds 8 ints and 11 floats, which is 19 four-byte fields or 76 bytes, the span the byte-swap
    /// loop covers.
    /// </summary>
    public struct TelemetryData
    {
        public int StateFlags;
        public int CurrentRenderedFrameNumber;
        public int ViewNode;
        public int CurrentCoaster;
        public int CoasterStyleId;
        public int CurrentTrain;
        public int CurrentCar;
        public int CurrentSeat;
        public float Speed;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float RotationQuaternionX;
        public float RotationQuaternionY;
        public float RotationQuaternionZ;
        public float RotationQuaternionW;
        public float GForceX;
        public float GForceY;
        public float GForceZ;
    }

    public enum MessageID : ushort
    {
        Idle = 0,
        OK = 1,
        Error = 2,
        GetVersion = 3,
        Version = 4,
        GetTelemetry = 5,
        Telemetry = 6,
        GetCoasterCount = 7,
        IntValue = 8,
        GetCoasterName = 9,
        String = 10,
        GetCurrentCoasterAndNearestStation = 11,
        IntValuePair = 12,
        SetEmergencyStop = 13,
        GetStationState = 14,
        StationState = 15,
        SetManualMode = 16,
        Dispatch = 17,
        SetGates = 18,
        SetHarness = 19,
        SetPlatform = 20,
        SetFlyerCar = 21,
        LoadPark = 24,
        ClosePark = 25,
        QuitServer = 26,
        SetPause = 27,
        ResetPark = 28,
        SelectSeat = 29,
        SetAttractionMode = 30,
        RecenterVR = 31,
        SetCustomView = 32,
    }

    private readonly Stopwatch _stopwatch = new();
    private readonly AngularRateCalculator _yawRateCalculator = new(AngularRateCalculator.AngleRange.Negative180To180);
    private readonly AngularRateCalculator _pitchRateCalculator = new(AngularRateCalculator.AngleRange.Negative180To180);
    private readonly AngularRateCalculator _rollRateCalculator = new(AngularRateCalculator.AngleRange.Negative180To180);

    /// <summary>
    /// Last accepted message; only its CurrentRenderedFrameNumber is compared.
    /// </summary>
    private TelemetryData? _previousTelemetryData;
    private DataToHost? _previousResult;
    /// <summary>
    /// Returned on every rejection with all fields zero.
    /// </summary>
    private readonly DataToHost _emptyResult = default;

    /// <summary>
    /// About 57.2958; for example, a value of π/2 radians becomes 90 degrees.
    /// </summary>
    private const float RadToDeg = 180f / float.Pi;

    public (bool success, DataToHost data) CalculatePose(byte[] e)
    {
        // The input needs at least 86 bytes: 9 header bytes, 76 payload bytes and a final byte
        // that the payload slice leaves out. Shorter arrays throw on slicing or indexing.
        byte[] headerBytes = RuntimeHelpers.GetSubArray(e, ..9);
        (headerBytes[1], headerBytes[2]) = (headerBytes[2], headerBytes[1]);
        // Only bytes 1 and 2, the MessageTypeID, are swapped. RequestID and DataSize stay in their
        // received order and are not read.
        MessageHeader messageHeader = headerBytes.BytesToStructV2<MessageHeader>();
        if (messageHeader.MessageTypeID != MessageID.Telemetry)
        {
            return (false, _emptyResult);
        }

        // Drops the header and the last byte. Each 4-byte word is then reversed in place; for
        // example, 00 00 00 06 becomes 06 00 00 00.
        byte[] bytes = RuntimeHelpers.GetSubArray(e, 9..(e.Length - 1));
        // 76 字节 19 * 4
        for (int i = 0; i < 19; i++)
        {
            var c = bytes[i * 4];
            var i1 = bytes[i * 4 + 1];
            var i2 = bytes[i * 4 + 2];
            var i3 = bytes[i * 4 + 3];
            bytes[i * 4] = i3;
            bytes[i * 4 + 1] = i2;
            bytes[i * 4 + 2] = i1;
            bytes[i * 4 + 3] = c;
        }

        TelemetryData td = bytes.BytesToStructV2<TelemetryData>();

        // A repeated frame number means no new frame, so the message is rejected without changing
        // any state.
        if (_previousTelemetryData is not null && (_previousTelemetryData.Value.CurrentRenderedFrameNumber == td.CurrentRenderedFrameNumber))
        {
            return (false, _emptyResult);
        }

        _previousTelemetryData = td;
        DataToHost result = new()
        {
            Time = td.CurrentRenderedFrameNumber,
        };
        (var radPitch, var radRoll, var radYaw) = QuaternionToEuler.ToEulerAngles(td.RotationQuaternionX, 
            td.RotationQuaternionY, 
            td.RotationQuaternionZ, 
            td.RotationQuaternionW);
        result.Pitch = radPitch * RadToDeg;
        // Only roll has its sign flipped; pitch and yaw keep the converter's sign.
        result.Roll = 0 - radRoll * RadToDeg;
        result.Yaw = radYaw * RadToDeg;
        // The first accepted message, with no previous result, gets zero rates and restarts the
        // stopwatch. Later messages pass the seconds elapsed since that restart as a running
        // timestamp, such as 0.016 and then 0.033. If the clock still reads 0 ms, the else branch
        // runs again and restarts it.
        if (_stopwatch.ElapsedMilliseconds > 0 && _previousResult is not null)
        {
            var seconds = _stopwatch.ElapsedMilliseconds / 1000d;
            result.PitchRate = (float)_pitchRateCalculator.CalculateAngularRate(result.Pitch, seconds);
            result.RollRate = (float)_rollRateCalculator.CalculateAngularRate(result.Roll, seconds);
            result.YawRate = (float)_yawRateCalculator.CalculateAngularRate(result.Yaw, seconds);
        }
        else
        {
            result.PitchRate = 0;
            result.RollRate = 0;
            result.YawRate = 0;
            _stopwatch.Restart();
        }
        
        (result.AccSway, result.AccHeave, result.AccSurge) = GravityRemoval.RemoveGravity(td.GForceX,
            td.GForceY,
            td.GForceZ,
            result.Pitch,
            result.Roll,
            result.Yaw);

        // Stored after gravity removal, which uses the degree angles computed above. A non-null
        // value lets the next call compute rates.
        _previousResult = result;

        return (true, result);
    }

    /// <summary>
    /// Also stops and zeroes the stopwatch, so the next CalculatePose takes the first-message path
    /// with zero rates.
    /// </summary>
    public void Reset()
    {
        _previousTelemetryData = null;
        _previousResult = null;
        _yawRateCalculator.Reset();
        _pitchRateCalculator.Reset();
        _rollRateCalculator.Reset();

        _stopwatch.Stop();
        _stopwatch.Reset();
    }
}
