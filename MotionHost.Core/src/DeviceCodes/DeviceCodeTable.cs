/*
 * Keeps a parsed list of fault or warning codes and ORs every code into CoveredMask at
 * construction, so codes 0x1 and 0x4 give the mask 0x5.
 */
namespace MotionHost.Core.DeviceCodes;

/// <summary>
/// 设备自带的故障或警告码表 (FaultCodes.json / WarningCodes.json). 每个码占一位,
/// CoveredMask 为表中所有码的并.
/// </summary>
public sealed class DeviceCodeTable
{
    /// <summary>没有码表 (设备未提供或解析失败).</summary>
    public static DeviceCodeTable Empty { get; } = new([]);

    public DeviceCodeTable(IReadOnlyList<DeviceCodeEntry> entries)
    {
        Entries = entries;
        foreach (var entry in entries)
        {
            CoveredMask |= entry.Code;
        }
    }

    public IReadOnlyList<DeviceCodeEntry> Entries { get; }

    public uint CoveredMask { get; }
}
