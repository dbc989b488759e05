// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
namespace TwinCAT;

public class SymbolLoaderSettings
{
    public static SymbolLoaderSettings Default { get; } = new();
}
