// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
namespace TwinCAT.TypeSystem;

/// <summary>A PLC symbol: its name, its type name and the symbols it contains.</summary>
public interface ISymbol
{
    string InstanceName { get; }

    string TypeName { get; }

    IReadOnlyList<ISymbol> SubSymbols { get; }
}
