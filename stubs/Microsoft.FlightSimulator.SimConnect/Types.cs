// Stands in for the Microsoft Flight Simulator SimConnect managed assembly here; it is not that assembly. Written from how MotionHost calls it.
namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    FLOAT64 = 4,
}

public enum SIMCONNECT_PERIOD
{
    SIM_FRAME = 3,
}

public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT = 0,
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

/// <summary>A frame of a RequestDataOnSimObject request: dwData holds one instance of the registered struct.</summary>
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public uint dwDefineID;
    public object[] dwData = [];
}
