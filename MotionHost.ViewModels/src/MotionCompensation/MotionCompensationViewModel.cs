/*
 * Bridges a motion platform and a VR runtime through two named memory-mapped files so that the
 * headset pose can be corrected for platform motion. EnableDataChannel opens one mapping that
 * carries the headset pose in and one that carries the corrected pose out. Each M2HReceived event
 * from the MotionBase then reads the latest pose, runs MotionCompensation and writes the result
 * with an incrementing index. The first compensation call only captures a base matrix from the
 * current head yaw, head position and eye offset, and returns no result; later calls use that
 * matrix to remove the platform's pose from the headset pose. MotionMath holds the quaternion,
 * Euler and axis-swap conversions, and the two packed structs fix the byte layout that both
 * processes share.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Runtime.InteropServices;
using MotionHost.Core;

using Prism.Commands;

namespace MotionHost.ViewModels.MotionCompensation;

/// <summary>
/// Every read-compute-write cycle is driven by the MotionBase passed to the constructor; the
/// handler stays attached until Dispose.
/// </summary>
public class MotionCompensationViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Supplies both the per-frame event and the six DOF actual values used as the platform pose.
    /// </summary>
    private readonly MotionBase _motionBase;
    /// <summary>
    /// Makes Dispose idempotent, so the handler is removed only once.
    /// </summary>
    private bool _disposed;

    // --- MMF ---
    private static MemoryMappedFile? _mmfToVr = null;
    /// <summary>
    /// These mapping fields are static, so all instances of the view model share one pair of
    /// mappings; enabling or disabling in one instance changes what every instance reads and
    /// writes.
    /// </summary>
    private static MemoryMappedViewAccessor? _accessorToVr = null;
    private static MemoryMappedFile? _mmfFromVr = null;
    private static MemoryMappedViewAccessor? _accessorFromVr = null;
    private DelegateCommand? _enableDataChannelCommand = null;
    private DelegateCommand? _disableDataChannelCommand = null;

    /// <summary>
    /// Kept as a field rather than built per frame, so the Enable flag set through IsEnable
    /// persists and goes out with every pose; it is passed by ref to Write.
    /// </summary>
    private MMFstruct_H2VR _toVr = default;

    public MotionCompensationViewModel(MotionBase motionBase)
    {
        _motionBase = motionBase;
        // Subscribes immediately, so frames that arrive before EnableDataChannel still run
        // MotionCompensation and can use up the one calibration frame.
        _motionBase.M2HReceived += Default_M2HReceived;
    }

    /// <summary>
    /// Only detaches the frame handler; the shared mappings are left as they are and are released
    /// only by DisableDataChannel.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _motionBase.M2HReceived -= Default_M2HReceived;
    }

    #region 数据推送
    /// <summary>
    /// Eye offset in platform millimetres, scaled by 0.001 with an axis swap; it is read only on
    /// the calibration frame, so changes after the first frame do not affect the output.
    /// </summary>
    public float EyePosX
    {
        get { return _eyePosX; }
        set
        {
            if (_eyePosX != value)
            {
                _eyePosX = value;
                OnPropertyChanged();
            }
        }
    }

    public float EyePosY
    {
        get { return _eyePosY; }
        set
        {
            if (_eyePosY != value)
            {
                _eyePosY = value;
                OnPropertyChanged();
            }
        }
    }

    public float EyePosZ
    {
        get { return _eyePosZ; }
        set
        {
            if (_eyePosZ != value)
            {
                _eyePosZ = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Degrees derived from the received quaternion for display; MotionCompensation reads the Hmd
    /// quaternion and translation properties, not these angles.
    /// </summary>
    public double HeaderPitch
    {
        get { return _headerPitch; }
        set
        {
            if (_headerPitch != value)
            {
                _headerPitch = value;
                OnPropertyChanged();
            }
        }
    }

    public double HeaderRoll
    {
        get { return _headerRoll; }
        set
        {
            if (_headerRoll != value)
            {
                _headerRoll = value;
                OnPropertyChanged();
            }
        }
    }

    public double HeaderYaw
    {
        get { return _headerYaw; }
        set
        {
            if (_headerYaw != value)
            {
                _headerYaw = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The Hmd quaternion and translation properties are the input pose of MotionCompensation. They
    /// start at zero and keep their last values whenever the VR-to-host mapping is closed.
    /// </summary>
    public double HmdQw
    {
        get { return _hmdQw; }
        set
        {
            if (_hmdQw != value)
            {
                _hmdQw = value;
                OnPropertyChanged(nameof(HmdQw));
            }
        }
    }

    public double HmdQx
    {
        get { return _hmdQx; }
        set
        {
            if (_hmdQx != value)
            {
                _hmdQx = value;
                OnPropertyChanged(nameof(HmdQx));
            }
        }
    }

    public double HmdQy
    {
        get { return _hmdQy; }
        set
        {
            if (_hmdQy != value)
            {
                _hmdQy = value;
                OnPropertyChanged(nameof(HmdQy));
            }
        }
    }

    public double HmdQz
    {
        get { return _hmdQz; }
        set
        {
            if (_hmdQz != value)
            {
                _hmdQz = value;
                OnPropertyChanged(nameof(HmdQz));
            }
        }
    }

    public double HmdTx
    {
        get { return _hmdTx; }
        set
        {
            if (_hmdTx != value)
            {
                _hmdTx = value;
                OnPropertyChanged(nameof(HmdTx));
            }
        }
    }

    public double HmdTy
    {
        get { return _hmdTy; }
        set
        {
            if (_hmdTy != value)
            {
                _hmdTy = value;
                OnPropertyChanged(nameof(HmdTy));
            }
        }
    }

    public double HmdTz
    {
        get { return _hmdTz; }
        set
        {
            if (_hmdTz != value)
            {
                _hmdTz = value;
                OnPropertyChanged(nameof(HmdTz));
            }
        }
    }
    #endregion

    #region comp data
    /// <summary>
    /// Like every property here, raises PropertyChanged only on an exact change; because NaN never
    /// equals itself, assigning NaN always raises.
    /// </summary>
    public double ZeroRoll
    {
        get { return zeroRoll; }
        set
        {
            if (zeroRoll != value)
            {
                zeroRoll = value;
                OnPropertyChanged();
            }
        }
    }

    public double ZeroPitch
    {
        get { return zeroPitch; }
        set
        {
            if (zeroPitch != value)
            {
                zeroPitch = value;
                OnPropertyChanged();
            }
        }
    }

    public double ZeroYaw
    {
        get { return zeroYaw; }
        set
        {
            if (zeroYaw != value)
            {
                zeroYaw = value;
                OnPropertyChanged();
            }
        }
    }

    public double ZeroPosX
    {
        get { return zeroPosX; }
        set
        {
            if (zeroPosX != value)
            {
                zeroPosX = value;
                OnPropertyChanged();
            }
        }
    }

    public double ZeroPosY
    {
        get { return zeroPosY; }
        set
        {
            if (zeroPosY != value)
            {
                zeroPosY = value;
                OnPropertyChanged();
            }
        }
    }

    public double ZeroPosZ
    {
        get { return zeroPosZ; }
        set
        {
            if (zeroPosZ != value)
            {
                zeroPosZ = value;
                OnPropertyChanged();
            }
        }
    }

    public double TrackerPitch
    {
        get { return trackerPitch; }
        set
        {
            if (trackerPitch != value)
            {
                trackerPitch = value;
                OnPropertyChanged();
            }
        }
    }

    public double TrackerRoll
    {
        get { return trackerRoll; }
        set
        {
            if (trackerRoll != value)
            {
                trackerRoll = value;
                OnPropertyChanged();
            }
        }
    }

    public double TrackerYaw
    {
        get { return trackerYaw; }
        set
        {
            if (trackerYaw != value)
            {
                trackerYaw = value;
                OnPropertyChanged();
            }
        }
    }

    public double RefRotPitch
    {
        get { return refRotPitch; }
        set
        {
            if (refRotPitch != value)
            {
                refRotPitch = value;
                OnPropertyChanged();
            }
        }
    }

    public double RefRotRoll
    {
        get { return refRotRoll; }
        set
        {
            if (refRotRoll != value)
            {
                refRotRoll = value;
                OnPropertyChanged();
            }
        }
    }

    public double RefRotYaw
    {
        get { return refRotYaw; }
        set
        {
            if (refRotYaw != value)
            {
                refRotYaw = value;
                OnPropertyChanged();
            }
        }
    }

    public double UncompensatedPosX
    {
        get { return uncompensatedPosX; }
        set
        {
            if (uncompensatedPosX != value)
            {
                uncompensatedPosX = value;
                OnPropertyChanged();
            }
        }
    }

    public double UncompensatedPosY
    {
        get { return uncompensatedPosY; }
        set
        {
            if (uncompensatedPosY != value)
            {
                uncompensatedPosY = value;
                OnPropertyChanged();
            }
        }
    }

    public double UncompensatedPosZ
    {
        get { return uncompensatedPosZ; }
        set
        {
            if (uncompensatedPosZ != value)
            {
                uncompensatedPosZ = value;
                OnPropertyChanged();
            }
        }
    }

    public double CompensatedPoseWorldPosX
    {
        get { return compensatedPoseWorldPosX; }
        set
        {
            if (compensatedPoseWorldPosX != value)
            {
                compensatedPoseWorldPosX = value;
                OnPropertyChanged();
            }
        }
    }

    public double CompensatedPoseWorldPosY
    {
        get { return compensatedPoseWorldPosY; }
        set
        {
            if (compensatedPoseWorldPosY != value)
            {
                compensatedPoseWorldPosY = value;
                OnPropertyChanged();
            }
        }
    }

    public double CompensatedPoseWorldPosZ
    {
        get { return compensatedPoseWorldPosZ; }
        set
        {
            if (compensatedPoseWorldPosZ != value)
            {
                compensatedPoseWorldPosZ = value;
                OnPropertyChanged();
            }
        }
    }

    public double CompensatedPosX
    {
        get { return compensatedPosX; }
        set
        {
            if (compensatedPosX != value)
            {
                compensatedPosX = value;
                OnPropertyChanged();
            }
        }
    }

    public double CompensatedPosY
    {
        get { return compensatedPosY; }
        set
        {
            if (compensatedPosY != value)
            {
                compensatedPosY = value;
                OnPropertyChanged();
            }
        }
    }

    public double CompensatedPosZ
    {
        get { return compensatedPosZ; }
        set
        {
            if (compensatedPosZ != value)
            {
                compensatedPosZ = value;
                OnPropertyChanged();
            }
        }
    }

    public double RefPosX
    {
        get { return refPosX; }
        set
        {
            if (refPosX != value)
            {
                refPosX = value;
                OnPropertyChanged();
            }
        }
    }

    public double RefPosY
    {
        get { return refPosY; }
        set
        {
            if (refPosY != value)
            {
                refPosY = value;
                OnPropertyChanged();
            }
        }
    }

    public double RefPosZ
    {
        get { return refPosZ; }
        set
        {
            if (refPosZ != value)
            {
                refPosZ = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Also raises a change for DisableDataChannelCommand so a bound control re-reads the command;
    /// its CanExecute is refreshed separately through ObservesProperty.
    /// </summary>
    public bool IsH2VrMmfOpened
    {
        get { return _isH2VrMmfOpened; }
        private set
        {
            if (_isH2VrMmfOpened != value)
            {
                _isH2VrMmfOpened = value;
                OnPropertyChanged(nameof(DisableDataChannelCommand));
                OnPropertyChanged();
            }
        }
    }

    public bool IsVr2HMmfOpened
    {
        get { return _isVr2HMmfOpened; }
        private set
        {
            if (_isVr2HMmfOpened != value)
            {
                _isVr2HMmfOpened = value;
                OnPropertyChanged(nameof(DisableDataChannelCommand));
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Created on first access and then reused, so bindings always see the same instance.
    /// </summary>
    public DelegateCommand EnableDataChannelCommand
    {
        get => _enableDataChannelCommand ??= new DelegateCommand(EnableDataChannel);
    }

    /// <summary>
    /// Each mapping is opened in its own try block, so one can fail while the other opens, and the
    /// two flags report which one succeeded. Off Windows it returns without changing anything,
    /// because named mappings created through CreateOrOpen are a Windows feature.
    /// </summary>
    public void EnableDataChannel()
    {
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            // CreateOrOpen lets either process start first; 4096 bytes is well above the 64-byte
            // H2VR struct written at offset 0.
            _mmfToVr = MemoryMappedFile.CreateOrOpen(@"OVRMC_Alex_H2VR", 4096, MemoryMappedFileAccess.ReadWrite);
            // The view covers the whole mapping, starting at offset 0.
            _accessorToVr = _mmfToVr.CreateViewAccessor();
            IsH2VrMmfOpened = true;
        }
        catch (Exception)
        {
            // On any failure, releases whatever part was created and nulls it, so later checks
            // treat the channel as closed.
            IsH2VrMmfOpened = false;
            _accessorToVr?.Dispose();
            _accessorToVr = null;
            _mmfToVr?.Dispose();
            _mmfToVr = null;
        }

        try
        {
            // Same capacity; the 60-byte VR2H struct is read from offset 0.
            _mmfFromVr = MemoryMappedFile.CreateOrOpen(@"OVRMC_Alex_VR2H", 4096, MemoryMappedFileAccess.ReadWrite);
            _accessorFromVr = _mmfFromVr.CreateViewAccessor();
            IsVr2HMmfOpened = true;
        }
        catch (Exception)
        {
            IsVr2HMmfOpened = false;
            _accessorFromVr?.Dispose();
            _accessorFromVr = null;
            _mmfFromVr?.Dispose();
            _mmfFromVr = null;
        }
    }

    /// <summary>
    /// Executable while either mapping is open; ObservesProperty re-queries CanExecute whenever
    /// either flag changes.
    /// </summary>
    public DelegateCommand DisableDataChannelCommand => _disableDataChannelCommand ??= new DelegateCommand(DisableDataChannel, () => IsH2VrMmfOpened || IsVr2HMmfOpened).ObservesProperty(() => IsH2VrMmfOpened).ObservesProperty(() => IsVr2HMmfOpened);
    /// <summary>
    /// Disposes each accessor before its mapping and clears both flags, which disables this command
    /// and makes the frame handler skip both the read and the write.
    /// </summary>
    private void DisableDataChannel()
    {
        _accessorToVr?.Dispose();
        _accessorToVr = null;
        _mmfToVr?.Dispose();
        _mmfToVr = null;
        IsH2VrMmfOpened = false;
        _accessorFromVr?.Dispose();
        _accessorFromVr = null;
        _mmfFromVr?.Dispose();
        _mmfFromVr = null;
        IsVr2HMmfOpened = false;
    }

    /// <summary>
    /// Stored only inside _toVr, so a change reaches the VR side with the next successful frame
    /// write, not at the moment it is set.
    /// </summary>
    public bool IsEnable
    {
        get { return _toVr.Enable == 1; }
        set
        {
            if (IsEnable != value)
            {
                _toVr.Enable = value == true ? 1u : 0u;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Copied verbatim from each read; no ordering or gap check is made on it.
    /// </summary>
    public uint DataIndexReceived
    {
        get { return _dataIndexReceived; }
        private set
        {
            if (_dataIndexReceived != value)
            {
                _dataIndexReceived = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Stamped into each written frame and then incremented, so the first written frame carries 0;
    /// as a uint it wraps to 0 after uint.MaxValue in the default unchecked context.
    /// </summary>
    public uint DataIndexSend
    {
        get { return _dataIndexSend; }
        private set
        {
            if (_dataIndexSend != value)
            {
                _dataIndexSend = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Stays true until the first MotionCompensation call captures _matBaseInVR; nothing sets it
    /// back, so calibration happens once per instance, at whatever pose the Hmd properties hold at
    /// that moment.
    /// </summary>
    private bool _isFirstDataFrame = true;
    /// <summary>
    /// Runs once per M2HReceived event, on the thread that raises it, in the fixed order read,
    /// compute, write.
    /// </summary>
    private void Default_M2HReceived(object? sender, EventArgs e)
    {
        // Reading needs both the flag and the accessor; when the mapping is closed, the previous
        // pose stays in the properties and is compensated again.
        if (IsVr2HMmfOpened && _accessorFromVr is not null)
        {
            // Copies the whole struct from offset 0 into a local value.
            _accessorFromVr.Read(0, out MMFstruct_VR2H data);
            DataIndexReceived = data.DataIndex;
            HmdQw = data.HeaderRotW;
            HmdQx = data.HeaderRotX;
            HmdQy = data.HeaderRotY;
            HmdQz = data.HeaderRotZ;
            (HeaderPitch, HeaderRoll, HeaderYaw) = MotionMath.QuaternionToEulerOpenVr(data.HeaderRotW, data.HeaderRotX, data.HeaderRotY, data.HeaderRotZ);
            HmdTx = data.HeaderPosX;
            HmdTy = data.HeaderPosY;
            HmdTz = data.HeaderPosZ;
        }

        // Called even when the read was skipped; the very first call only calibrates and returns
        // success false, so nothing is written for that frame.
        var (success, qw, qx, qy, qz, tx, ty, tz) = MotionCompensation();
        // Writing also needs the H2VR mapping; if compensation failed, the previous frame stays in
        // shared memory and DataIndexSend does not advance.
        if (success && IsH2VrMmfOpened)
        {
            _toVr.Rw = qw;
            _toVr.Rx = qx;
            _toVr.Ry = qy;
            _toVr.Rz = qz;
            _toVr.Tx = tx;
            _toVr.Ty = ty;
            _toVr.Tz = tz;
            _toVr.DataIndex = DataIndexSend;
            // Writes all 64 bytes at offset 0, including the Enable flag last set through
            // IsEnable.
            _accessorToVr?.Write(0, ref _toVr);
            DataIndexSend++;
        }
    }

    #endregion

    #region 内部数据
    private float _eyePosX;
    private float _eyePosY;
    private float _eyePosZ;
    private double _headerPitch;
    private double _headerRoll;
    private double _headerYaw;
    private double _hmdQw;
    private double _hmdQx;
    private double _hmdQy;
    private double _hmdQz;
    private double _hmdTx;
    private double _hmdTy;
    private double _hmdTz;
    private double zeroRoll;
    private double zeroPitch;
    private double zeroYaw;
    private double zeroPosX;
    private double zeroPosY;
    private double zeroPosZ;
    private double trackerPitch;
    private double trackerRoll;
    private double trackerYaw;
    private double refRotPitch;
    private double refRotRoll;
    private double refRotYaw;
    private double uncompensatedPosX;
    private double uncompensatedPosY;
    private double uncompensatedPosZ;
    private double compensatedPoseWorldPosX;
    private double compensatedPoseWorldPosY;
    private double compensatedPoseWorldPosZ;
    private double compensatedPosX;
    private double compensatedPosY;
    private double compensatedPosZ;
    private double refPosX;
    private double refPosY;
    private double refPosZ;
    private bool _isH2VrMmfOpened;
    private bool _isVr2HMmfOpened;
    private uint _dataIndexReceived;
    private uint _dataIndexSend;
    #endregion

    #region 运动补偿计算
    /// <summary>
    /// VR2H坐标变换矩阵逆
    /// </summary>
    Matrix4x4 _matBaseInVR = default;
    /// <summary>
    /// Compensation算法，输出姿态四元数[wxyz] tx,ty,tz (m)
    /// </summary>
    /// <returns>补偿后的HMD姿态四元数和位移</returns>
    private (bool success, double qw, double qx, double qy, double qz, double tx, double ty, double tz) MotionCompensation()
    {
        //OVRHMD坐标变换矩阵
        Matrix4x4 matHmdInVR = MotionMath.CreatePoseMatrix(HmdQw, HmdQx, HmdQy, HmdQz, HmdTx, HmdTy, HmdTz);

        // Calibration branch: builds a level base frame from the head's yaw and position and the
        // configured eye offset, and drops the head's pitch and roll.
        if (_isFirstDataFrame)
        {
            // The scale from Decompose is discarded and its success flag is ignored; only rotation
            // and translation are used.
            Matrix4x4.Decompose(matHmdInVR, out _, out Quaternion quatHeadInVr, out var posHeadInVr);
            // Only the third element, yaw in degrees about Y, is kept.
            var (_, _, yawInVr) = MotionMath.QuaternionToEulerOpenVr(quatHeadInVr.W, quatHeadInVr.X, quatHeadInVr.Y, quatHeadInVr.Z);
            // The six-argument overload with zero angles gives an identity rotation, so
            // matDeviceInVR is a pure translation: eye (x, y, z) mm becomes (-y, z, -x) m; for
            // example, eye (100, 0, 1200) maps to (0, 1.2, -0.1).
            var (poseRw, poseRx, poseRy, poseRz, poseTx, poseTy, poseTz) = MotionMath.ConvertPlatformToOpenVR(0, 0, 0, EyePosX, EyePosY, EyePosZ);
            Matrix4x4 matDeviceInVR = MotionMath.CreatePoseMatrix(poseRw, poseRx, poseRy, poseRz, poseTx, poseTy, poseTz);
            // Converts the yaw back to radians and builds a rotation about Y only.
            Matrix4x4 matYawInVr = Matrix4x4.CreateFromQuaternion(Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)(yawInVr * Math.PI / 180.0)));
            // Writes the head position into the translation row, M41 to M43, giving a
            // yaw-plus-position pose.
            matYawInVr.M41 = posHeadInVr.X;
            matYawInVr.M42 = posHeadInVr.Y;
            matYawInVr.M43 = posHeadInVr.Z;
            //这里不可以使用快速逆矩阵转化
            Matrix4x4.Invert(matDeviceInVR, out var buffer);
            // System.Numerics uses row vectors, so the left factor applies first: a point is
            // shifted by the negated eye offset, then turned by the head yaw and moved to the head
            // position.
            _matBaseInVR = buffer * matYawInVr;
            _isFirstDataFrame = false;
            // Returns failure so the caller writes nothing for the calibration frame.
            return (false, 0, 0, 0, 0, 0, 0, 0);
        }

        //平台位置放射变换的逆矩阵
        var (rw, rx, ry, rz, tx, ty, tz) = MotionMath.ConvertPlatformToOpenVR(_motionBase.DOFs[0].ActualValue, _motionBase.DOFs[1].ActualValue, _motionBase.DOFs[2].ActualValue, _motionBase.DOFs[3].ActualValue, _motionBase.DOFs[4].ActualValue, _motionBase.DOFs[5].ActualValue);
        // Platform pose from the six DOF actual values: indices 0 to 2 are angles in degrees and 3
        // to 5 are translations in millimetres, converted to OpenVR axes and metres.
        Matrix4x4 matDeviceInV = MotionMath.CreatePoseMatrix(rw, rx, ry, rz, tx, ty, tz);
        //这里不可以使用快速逆矩阵转化
        Matrix4x4.Invert(matDeviceInV * _matBaseInVR, out var matDeviceInV_inversion);

        // matDeviceInV * _matBaseInVR places the platform pose in the base frame. Multiplying the
        // HMD pose by its inverse and then by _matBaseInVR removes the platform motion and
        // re-expresses the pose in the base frame. With all DOFs at 0 the platform matrix is
        // identity, the middle product cancels _matBaseInVR, and the output equals the raw HMD
        // pose.
        if (Matrix4x4.Decompose(matHmdInVR * matDeviceInV_inversion * _matBaseInVR, out _, out Quaternion quatCor, out Vector3 posCor))
        {
            // System.Numerics quaternions store X, Y, Z, W; the tuple reorders them to w, x, y, z.
            return (true, quatCor.W, quatCor.X, quatCor.Y, quatCor.Z, posCor.X, posCor.Y, posCor.Z);
        }
        // Reached when Decompose reports failure; the caller then skips the write.
        return (false, 0, 0, 0, 0, 0, 0, 0);
    }
    #endregion
}

/// <summary>
/// 输入单位：
/// - Euler: degrees (角度)
/// - Quaternion: normalized (归一化)
/// - Position: millimeters (毫米) （实际使用米）
/// 
/// 输出单位：
/// - Euler: degrees (角度)
/// - Quaternion: normalized (归一化)
/// - Position: millimeters (毫米)
/// </summary>
public static class MotionMath
{
    // 内部转换常数
    private const double RadToDeg = 180.0 / Math.PI;
    /// <summary>
    /// Used by EulerToQuaternionOpenVR; ConvertPlatformToOpenVR computes the same factor inline in
    /// float.
    /// </summary>
    private const double DegToRad = Math.PI / 180.0;

    /// <summary>
    /// 四元数转欧拉角 (OpenVR专用版)
    /// 
    /// 坐标系约定:
    /// - X轴向右 → 正方向：向右
    /// - Y轴向上 → 正方向：向前
    /// - Z轴向前 → 正方向：向上
    /// 
    /// 欧拉角约定:
    /// - Pitch (俯仰角): 绕X轴旋转，上下看 (-90° 到 90°)
    /// - Yaw (偏航角): 绕Z轴旋转，左右看 (0° 到 360°)
    /// - Roll (横滚角): 绕Y轴旋转，左右倾斜 (-180° 到 180°)
    /// </summary>
    public static (double Pitch, double Roll, double Yaw) QuaternionToEulerOpenVr(double w, double x, double y, double z)
    {
        // 1. Pitch (俯仰角) - 绕X轴旋转
        // 注意：从C4D的习惯转为左手系的习惯
        double sinp = 2 * (w * x - y * z);
        // Asin is defined only on [-1, 1], and rounding can push sinp for a unit quaternion
        // slightly past that, so the result is clamped to ±90° with the sign kept. Example: w = x
        // = 0.7071 gives sinp ≈ 1, so pitch is 90°.
        double pitch = Math.Abs(sinp) >= 1
            ? Math.CopySign(Math.PI / 2, sinp) // 万向锁情况
            : Math.Asin(sinp);

        // 2. Yaw (偏航角) - 绕Z轴旋转
        // 注意：从C4D的习惯转为左手系的习惯
        double siny_cosp = 2 * (w * y + x * z);
        double cosy_cosp = 1 - 2 * (x * x + y * y);
        // Atan2 returns a value in (-π, π], so yaw leaves in the range -180° to 180°. Example: w =
        // y = 0.7071 (90° about Y) gives siny_cosp = 1 and cosy_cosp = 0, so yaw is 90° while
        // pitch and roll are 0.
        double yaw = Math.Atan2(siny_cosp, cosy_cosp);

        // 3. Roll (横滚角) - 绕Y轴旋转
        // 注意：从C4D的习惯转为左手系的习惯
        double sinr_cosp = 2 * (w * z + x * y);
        double cosr_cosp = 1 - 2 * (x * x + z * z);
        // For the identity quaternion (w = 1) all three angles are 0. The tuple is returned as
        // pitch, roll, yaw, so callers that deconstruct it must keep that order.
        double roll = Math.Atan2(sinr_cosp, cosr_cosp);

        // 4. 转换为角度
        return (
            pitch * RadToDeg,
            roll * RadToDeg,
            yaw * RadToDeg
        );
    }

    /// <summary>
    /// 使用左手规则由欧拉角转化为四元数
    ///
    /// 欧拉角是在当前帧以进入这一帧剔除视角偏移时的坐标系为基准，四元数转化方式
    /// 欧拉角范围:
    /// - Pitch: -90 ~ 90 (向下看为正)
    /// - Yaw:   0 ~ 360 (右转为正)
    /// - Roll:  -180 ~ 180
    /// 
    /// 注意：这不是标准的DirectX或OpenGL四元数构建方式，这是OpenVR的坐标系规则
    /// </summary>
    public static Quaternion EulerToQuaternionOpenVR(double pitch, double yaw, double roll)
    {
        // Angles are in degrees and are narrowed to float when each axis quaternion is built, so
        // the result has float precision.
        double pitchRad = pitch * DegToRad;
        double yawRad = yaw * DegToRad;
        // In the product qy * qx * qz the rightmost factor, the Z rotation, is applied to a vector
        // first, then X, then Y.
        double rollRad = roll * DegToRad;

        // 1. Pitch (绕X轴)
        Quaternion qx = Quaternion.CreateFromAxisAngle(Vector3.UnitX, (float)pitchRad);

        // 2. Yaw (绕Y轴)
        Quaternion qy = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)yawRad);

        // 3. Roll (绕Z轴)
        Quaternion qz = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)rollRad);

        // 按 yaw * pitch * roll 的顺序组合
        return qy * qx * qz;
    }

    /// <summary>
    /// 使用四元数旋转向量
    /// </summary>
    /// <param name="quat">左手系OpenVR坐标系下的HMD相对此时的位置偏移四元数</param>
    /// <param name="quatInv">位置偏移的逆</param>
    /// <param name="vector">待转换原始位置值 例如 new(0, 0, 100) = 前进100</param>
    /// <param name="reverse">true是VR坐标系到平台坐标系, false是平台坐标系到VR坐标系</param>
    public static System.Numerics.Vector3 QuaternionRotateVector(System.Numerics.Quaternion quat, System.Numerics.Quaternion quatInv, System.Numerics.Vector3 vector, bool reverse = false)
    {
        // 将向量视为"纯四元数" (x, y, z, 0)
        Quaternion vecQ = new Quaternion(vector.X, vector.Y, vector.Z, 0);

        // 执行四元数运算: result = quat * v * quatInv
        Quaternion result;

        // The caller must pass the inverse of quat (its conjugate, for a unit quaternion); only
        // then is W of the product near zero and the result a pure rotation. Example: a quat for
        // 90° about Y maps (0, 0, 1) to (1, 0, 0) when reverse is false, and reverse applies the
        // opposite turn.
        if (reverse)
        {
            result = quatInv * vecQ * quat;
        }
        else
        {
            result = quat * vecQ * quatInv;
        }

        // 丢弃w分量（接近0）
        return new Vector3(result.X, result.Y, result.Z);
    }


    /// <summary>
    /// 从四元数和平移创建变换矩阵
    /// </summary>
    public static Matrix4x4 CreatePoseMatrix(double qw, double qx, double qy, double qz, double tx, double ty, double tz)
    {
        // Quaternion's constructor takes x, y, z, w, hence the reordering, and all values are
        // narrowed to float. No normalisation is done, and an all-zero quaternion, which the Hmd
        // properties hold before any read, yields the identity rotation because every term of the
        // formula vanishes.
        Matrix4x4 mat = Matrix4x4.CreateFromQuaternion(new Quaternion((float)qx, (float)qy, (float)qz, (float)qw));
        // Translation goes in the fourth row because System.Numerics multiplies row vectors on the
        // left; CreateFromQuaternion leaves that row as (0, 0, 0, 1).
        mat.M41 = (float)tx;
        mat.M42 = (float)ty;
        mat.M43 = (float)tz;
        return mat;
    }

    /// <summary>
    /// 平台坐标系转OpenVR坐标系
    /// 
    /// Humanoid坐标系：X 向左, Y 向上, Z 向前
    /// OpenVR坐标系：X 向右, Y 向上, Z 向后
    /// 
    /// </summary>
    /// <returns>[Quatern(wxyz), Position(x, y, z) ] m</returns>
    public static (float rw, float rx, float ry, float rz, float tx, float ty, float tz) ConvertPlatformToOpenVR(
        float platRx, float platRy, float platRz,
        float platTx, float platTy, float platTz)
    {
        // 位置的坐标系转换
        float openVrPosX = -(platTy * 0.001f);  // Humanoid的X(向左) → OpenVR的X(向右)需要取反
        // Positions arrive in millimetres and leave in metres, and the axes swap so that platform
        // (Tx, Ty, Tz) becomes (-Ty, Tz, -Tx). Example: (100, 50, 0) mm becomes (-0.05, 0, -0.1)
        // m.
        float openVrPosY = platTz * 0.001f;         // Y轴方向相同
        float openVrPosZ = -(platTx * 0.001f);  // Humanoid的-Z(向后) → OpenVR的Z(向前)需要取反

        // 姿态的坐标系转换  
        float openVrPitch = platRx * (float)(Math.PI / 180.0);      // Pitch相同
        // Angles arrive in degrees; only the second one is negated.
        float openVrYaw = -platRy * (float)(Math.PI / 180.0);        // Yaw需要取反
        float openVrRoll = platRz * (float)(Math.PI / 180.0);       // Roll相同

        // 分别创建各轴的四元数
        Quaternion qx = Quaternion.CreateFromAxisAngle(Vector3.UnitX, openVrYaw);
        // Each angle lands on a different axis from its source: negated platRy turns about X,
        // platRz about Y and platRx about Z.
        Quaternion qy = Quaternion.CreateFromAxisAngle(Vector3.UnitY, openVrRoll);
        Quaternion qz = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, openVrPitch);

        // 按 qy * qx * qz 的顺序组合
        Quaternion quaternions = qy * qx * qz;

        // The product order applies the Z rotation first; all-zero angles give the identity (1, 0,
        // 0, 0), so a platform at rest leaves the HMD pose unchanged in MotionCompensation.
        return (quaternions.W, quaternions.X, quaternions.Y, quaternions.Z, openVrPosX, openVrPosY, openVrPosZ);
    }

    /// <summary>
    /// Translation-only overload with the same axis swap and scaling as above, always returning the
    /// identity rotation.
    /// </summary>
    public static (float rw, float rx, float ry, float rz, float tx, float ty, float tz) ConvertPlatformToOpenVR(
        float platTx, float platTy, float platTz)
    {
        // 位置的坐标系转换
        float openVrPosX = -(platTy * 0.001f);  // Humanoid的X(向左) → OpenVR的X(向右)需要取反
        float openVrPosY = platTz * 0.001f;         // Y轴方向相同
        float openVrPosZ = -(platTx * 0.001f);  // Humanoid的-Z(向后) → OpenVR的Z(向前)需要取反

        return (1, 0, 0, 0, openVrPosX, openVrPosY, openVrPosZ);
    }

    /// <summary>
    /// 变换矩阵快速求逆
    /// </summary>
    public static Matrix4x4 FastInverse(this Matrix4x4 m)
    {
        // 只需要求3x3旋转部分的转置，没有除法
        var rotationTranspose = Matrix4x4.Transpose(new Matrix4x4(m.M11, m.M12, m.M13, 0, m.M21, m.M22, m.M23, 0, m.M31, m.M32, m.M33, 0, 0, 0, 0, 1));
        // This holds only for a rigid transform: the transpose equals the inverse only when the
        // upper 3×3 is a pure rotation, and any scale or shear gives a result that differs from
        // Matrix4x4.Invert. With row vectors the new translation is -t·Rᵀ; for an identity
        // rotation, (1, 2, 3) becomes (-1, -2, -3).
        var newTranslation = Vector3.Transform(-m.Translation, rotationTranspose);

        var inverse = rotationTranspose;
        // Setting Translation overwrites M41 to M43 of the rotation-only copy and leaves M44 at 1.
        inverse.Translation = newTranslation;
        return inverse;
    }
}

#region MMF
// ---------------------------------
// MMF_H2VR：Humanoid -> VR，结构体和数据MMF通信
// ---------------------------------
//struct结构体实际为64个字节
[StructLayout(LayoutKind.Sequential, Pack = 1)]
//结构体大小-字节对齐
public unsafe struct MMFstruct_H2VR
{
    //外部开启关闭补偿
    public uint Enable;
    //quatern
    public double Rw;
    /// <summary>
    /// Field order and Pack = 1 fix the byte offsets the other side sees: Enable at 0, Rw at 4, Rx
    /// at 12, Ry at 20, Rz at 28, Tx at 36, Ty at 44, Tz at 52 and DataIndex at 60; reordering or
    /// retyping any field moves them.
    /// </summary>
    public double Rx;
    public double Ry;
    public double Rz;
    //unit:m
    public double Tx;
    public double Ty;
    public double Tz;

    /// <summary>
    /// Copied from DataIndexSend just before each write.
    /// </summary>
    public uint DataIndex;
}

// ---------------------------------
// Motion devices VR -> Humanoid，结构体和数据MMF通信
// ---------------------------------
//struct结构体
[StructLayout(LayoutKind.Sequential, Pack = 1)]
//结构体大小
public unsafe struct MMFstruct_VR2H
{
    /// <summary>
    /// Offsets with Pack = 1: DataIndex at 0, HeaderRotW to HeaderRotZ at 4 through 28, HeaderPosX
    /// to HeaderPosZ at 36 through 52, 60 bytes in all; Read copies bytes onto these offsets, so
    /// the writer must use the same layout.
    /// </summary>
    public uint DataIndex;
    //HMD表头推送数据
    public double HeaderRotW;
    public double HeaderRotX;
    public double HeaderRotY;
    public double HeaderRotZ;
    //UNIT: m
    public double HeaderPosX;
    /// <summary>
    /// Passed to CreatePoseMatrix without scaling, unlike platform positions, which are converted
    /// from millimetres.
    /// </summary>
    public double HeaderPosY;
    public double HeaderPosZ;
}
#endregion
