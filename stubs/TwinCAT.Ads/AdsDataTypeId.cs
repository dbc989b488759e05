// Stands in for the TwinCAT.Ads package here; it is not that package. Written from how MotionHost calls it.
namespace TwinCAT.Ads;

/// <summary>ADS data type ids (values as the ADS protocol numbers them).</summary>
public enum AdsDataTypeId
{
    ADST_REAL32 = 4,
    ADST_UINT32 = 19,
}
