namespace MotionHost.Core.DeviceCodes;

/// <summary>
/// One decoded code, in the form a diagnostic presents it.
/// </summary>
public sealed record DeviceCodeEntry(uint Code, string Name, string Message, string MessageCn);
