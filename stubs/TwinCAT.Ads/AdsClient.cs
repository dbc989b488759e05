// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
using System.Globalization;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

/// <summary>
/// ADS client of a PLC. The PLC is the symbol tree registered in <see cref="AdsTargets"/> under the
/// address passed to Connect; reads and writes go to the values held in that tree.
/// </summary>
public class AdsClient
{
    AmsAddress? _target;

    public bool IsConnected => _target != null;

    public void Connect(AmsAddress address) => _target = address;

    public void Disconnect() => _target = null;

    public object ReadValue(ISymbol symbol) => Reach(symbol).Value!;

    /// <summary>
    /// The value is converted to the type of the value the PLC holds (a string "12.5" to a REAL32
    /// float, for example), in the current culture.
    /// </summary>
    public void WriteValue<T>(ISymbol symbol, T value)
    {
        var target = Reach(symbol);
        target.Value = target.Value is null ? value : Convert.ChangeType(value, target.Value.GetType(), CultureInfo.CurrentCulture);
    }

    /// <summary>The symbol tree of the PLC at the connected address.</summary>
    internal List<ISymbol> TargetSymbols()
    {
        var target = _target ?? throw new InvalidOperationException("The ADS client is not connected.");
        return AdsTargets.Find(target) ?? throw new InvalidOperationException($"No ADS device answers at {target}.");
    }

    AdsSymbol Reach(ISymbol symbol)
    {
        var symbols = TargetSymbols();
        if (symbol is not AdsSymbol adsSymbol || !Contains(symbols, adsSymbol))
        {
            throw new InvalidOperationException($"Symbol '{symbol.InstanceName}' is not found on the ADS device.");
        }
        return adsSymbol;
    }

    static bool Contains(IEnumerable<ISymbol> symbols, ISymbol symbol) =>
        symbols.Any(s => ReferenceEquals(s, symbol) || Contains(s.SubSymbols, symbol));
}
