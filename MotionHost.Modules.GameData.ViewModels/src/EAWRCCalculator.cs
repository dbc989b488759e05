namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Converts one 237-byte EA SPORTS WRC packet into pose, rates and accelerations, keeping per-frame
/// history like DiRT3Calculator; call Reset when the stream breaks. The tree gives only the packet
/// size; the source shares DiRT 3's port and channel order, so the packet is read as opening with
/// the DiRT 3 layout (time, position, speed, velocity, left and forward directions) and decoded the
/// DiRT 3 way. The remaining bytes are not read.
/// </summary>
public class EAWRCCalculator
{
    private readonly DiRT3Calculator _diRt3Calculator = new();

    public DataToHost CalculatePose(ReadOnlySpan<byte> e) => _diRt3Calculator.CalculatePose(e);

    public void Reset() => _diRt3Calculator.Reset();
}
