// Stands in for the Prepar3D SimConnect managed assembly here; it is not that assembly. Written from how MotionHost calls it.
namespace LockheedMartin.Prepar3D.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    FLOAT64 = 4,
}

public enum SIMCONNECT_SIMOBJECT_TYPE
{
    USER = 0,
}

/// <summary>A message from the simulator; as such, the quit message.</summary>
public class SIMCONNECT_RECV
{
}

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
}

/// <summary>The reply to RequestDataOnSimObjectType: dwData holds one instance of the registered struct.</summary>
public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = [];
}
