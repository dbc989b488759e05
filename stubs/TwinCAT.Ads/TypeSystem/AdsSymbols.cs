// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem;

public interface IAdsSymbol : ISymbol
{
    AdsDataTypeId DataTypeId { get; }
}

/// <summary>
/// A symbol of the stand-in's PLC (see AdsTargets). Value is what the PLC holds; a test builds the
/// tree from these and sets the values.
/// </summary>
public class AdsSymbol(string instanceName, string typeName, AdsDataTypeId dataTypeId) : IAdsSymbol
{
    public string InstanceName { get; } = instanceName;

    public string TypeName { get; } = typeName;

    public AdsDataTypeId DataTypeId { get; } = dataTypeId;

    public object? Value { get; set; }

    public List<ISymbol> SubSymbols { get; } = [];

    IReadOnlyList<ISymbol> ISymbol.SubSymbols => SubSymbols;
}

public interface IAdsSymbolLoader
{
    IReadOnlyList<ISymbol> Symbols { get; }
}

public static class SymbolLoaderFactory
{
    /// <summary>Loads the symbol tree of the PLC the client is connected to.</summary>
    public static IAdsSymbolLoader Create(AdsClient client, SymbolLoaderSettings settings) => new Loader(client.TargetSymbols());

    sealed class Loader(IReadOnlyList<ISymbol> symbols) : IAdsSymbolLoader
    {
        public IReadOnlyList<ISymbol> Symbols { get; } = symbols;
    }
}
