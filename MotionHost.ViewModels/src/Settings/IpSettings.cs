/*
 * Holds the host and motion-base endpoints, each an IP string plus a port, and compares them by
 * value. Equality and hashing use the same four fields, so two instances with equal addresses and
 * ports match as keys in sets and dictionaries.
 */
using System.Diagnostics.CodeAnalysis;

namespace MotionHost.ViewModels.Settings;

public class IpSettings : IEquatable<IpSettings>
{
    public string HostIP { get; set; } = "192.168.1.200";

    public int HostPort { get; set; } = 10010;

    public string MotionBaseIP { get; set; } = "192.168.1.150";

    public int MotionBasePort { get; set; } = 10000;

    public override string ToString()
    {
        return $"Host:{HostIP}:{HostPort}  MotionIP:{MotionBaseIP}:{MotionBasePort}";
    }

    public bool Equals(IpSettings? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // String == is ordinal and case-sensitive, so addresses must match character for
        // character.
        return HostIP == other.HostIP && HostPort == other.HostPort && MotionBaseIP == other.MotionBaseIP && MotionBasePort == other.MotionBasePort;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }
        if (ReferenceEquals(this, obj))
        {
            return true;
        }
        // Requires the exact same runtime type, so an instance of a derived type is not equal
        // through this overload.
        if (obj.GetType() != GetType())
        {
            return false;
        }
        return Equals((IpSettings)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(HostIP, HostPort, MotionBaseIP, MotionBasePort);
    }
}
