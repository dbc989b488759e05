// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
namespace TwinCAT.Ads;

/// <summary>An AMS Net ID of six dot-separated bytes ("a.b.c.d.1.1") and an ADS port.</summary>
public sealed record AmsAddress
{
    public AmsAddress(string netId, int port)
    {
        var parts = netId.Split('.');
        if (parts.Length != 6 || !parts.All(p => byte.TryParse(p, out _)))
        {
            throw new FormatException($"'{netId}' is not an AMS Net ID.");
        }
        NetId = netId;
        Port = port;
    }

    public string NetId { get; }

    public int Port { get; }

    public override string ToString() => $"{NetId}:{Port}";
}
