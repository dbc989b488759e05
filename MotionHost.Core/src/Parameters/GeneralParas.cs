/*
 * Holds the motion limits the host reads, behind one interface so both file formats are read the
 * same way. The newer format stores every lower and upper bound directly. The older format stores
 * only upper bounds and derives each lower bound as the negated upper bound, except pitch and
 * surge, which keep a stored lower bound when one is given. Callers read through IGeneralParas and
 * need not know which format was loaded.
 */
namespace MotionHost.Core.Parameters;

/// <summary>
/// 运动参数 (GeneralParas.json) 中主机读取的部分; 两种文件格式共用.
/// </summary>
public interface IGeneralParas
{
    uint SN { get; }
    float HomeOffset { get; }
    float TopOffset { get; }
    float MaxPitch { get; }
    float MinPitch { get; }
    float MaxRoll { get; }
    float MinRoll { get; }
    float MaxYaw { get; }
    float MinYaw { get; }
    float MaxSway { get; }
    float MinSway { get; }
    float MaxSurge { get; }
    float MinSurge { get; }
    float MaxHeave { get; }
    float MinHeave { get; }
    float MaxAngVel { get; }
    float MaxAngAcc { get; }
    float MaxLinearVel { get; }
    float MaxLinearAcc { get; }
    float MaxStrokeVel { get; }
    float MaxStrokeAcc { get; }
}

/// <summary>
/// 固件 1.56 起的运动参数: 每个自由度有单独的上限与下限.
/// </summary>
public class GeneralParas : IGeneralParas
{
    public uint SN { get; set; }
    public float HomeOffset { get; set; }
    public float TopOffset { get; set; }
    public float MaxPitch { get; set; }
    public float MinPitch { get; set; }
    public float MaxRoll { get; set; }
    public float MinRoll { get; set; }
    public float MaxYaw { get; set; }
    public float MinYaw { get; set; }
    public float MaxSway { get; set; }
    public float MinSway { get; set; }
    public float MaxSurge { get; set; }
    public float MinSurge { get; set; }
    public float MaxHeave { get; set; }
    public float MinHeave { get; set; }
    public float MaxAngVel { get; set; }
    public float MaxAngAcc { get; set; }
    public float MaxLinearVel { get; set; }
    public float MaxLinearAcc { get; set; }
    public float MaxStrokeVel { get; set; }
    public float MaxStrokeAcc { get; set; }
}

/// <summary>
/// 固件 1.56 之前的运动参数: 文件里没有 MinRoll 等 Min* 字段, 下限取上限的相反数; 文件带 MinPitch/MinSurge 时取文件的值.
/// </summary>
public class GeneralParasBefore156 : IGeneralParas
{
    public uint SN { get; set; }
    public float HomeOffset { get; set; }
    public float TopOffset { get; set; }
    public float MaxPitch { get; set; }
    public float MaxRoll { get; set; }
    public float MaxYaw { get; set; }
    public float MaxSway { get; set; }
    public float MaxSurge { get; set; }
    public float MaxHeave { get; set; }
    public float MaxAngVel { get; set; }
    public float MaxAngAcc { get; set; }
    public float MaxLinearVel { get; set; }
    public float MaxLinearAcc { get; set; }
    public float MaxStrokeVel { get; set; }
    public float MaxStrokeAcc { get; set; }
    /// <summary>
    /// Null means no lower bound was given, so the getter falls back to the negated upper bound.
    /// For example, MaxPitch 20 with no MinPitch reads -20, while an assigned 0 stays 0 and is not
    /// replaced.
    /// </summary>
    private float? _minPitch, _minSurge;

    /// <summary>
    /// The fallback reads MaxPitch at every get, so changing MaxPitch later also moves an unset
    /// lower bound.
    /// </summary>
    public float MinPitch { get => _minPitch ?? -MaxPitch; set => _minPitch = value; }
    /// <summary>
    /// There is no setter, so a MinRoll value is never stored and this always mirrors MaxRoll.
    /// MinYaw, MinSway and MinHeave work the same way.
    /// </summary>
    public float MinRoll => -MaxRoll;
    public float MinYaw => -MaxYaw;
    public float MinSway => -MaxSway;
    public float MinSurge { get => _minSurge ?? -MaxSurge; set => _minSurge = value; }
    public float MinHeave => -MaxHeave;
}
