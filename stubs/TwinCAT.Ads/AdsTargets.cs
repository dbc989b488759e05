// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

/// <summary>
/// Stand-in only (no such type in the package): the PLCs an AdsClient can reach, each a symbol tree
/// registered under its AMS address. The tree's AdsSymbol nodes hold the values the client reads
/// and writes.
/// </summary>
public static class AdsTargets
{
    static readonly Dictionary<AmsAddress, List<ISymbol>> Targets = [];

    public static void Add(AmsAddress address, List<ISymbol> symbols)
    {
        lock (Targets) Targets[address] = symbols;
    }

    public static bool Remove(AmsAddress address)
    {
        lock (Targets) return Targets.Remove(address);
    }

    internal static List<ISymbol>? Find(AmsAddress address)
    {
        lock (Targets) return Targets.GetValueOrDefault(address);
    }
}
