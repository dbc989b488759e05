// Stands in for the Microsoft Flight Simulator SimConnect managed assembly here; it is not that assembly. Written from how MotionHost calls it.
namespace Microsoft.FlightSimulator.SimConnect;

/// <summary>
/// Stand-in only (no such type in the assembly): the simulator SimConnect talks to. While it is not
/// running, opening a SimConnect fails. Its simulation variables are set by name, in the units the
/// client asks for (no conversion); a variable never set reads 0.
/// </summary>
public static class SimulatorHost
{
    static readonly Dictionary<string, double> Values = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<SimConnect> Sessions = [];
    static bool _isRunning;

    /// <summary>Stopping it sends the quit message to every open SimConnect.</summary>
    public static bool IsRunning
    {
        get { lock (Sessions) return _isRunning; }
        set
        {
            SimConnect[] quitting;
            lock (Sessions)
            {
                _isRunning = value;
                quitting = value ? [] : [.. Sessions];
                if (!value) Sessions.Clear();
            }
            foreach (var session in quitting) session.Quit();
        }
    }

    /// <summary>One simulation frame: every open SimConnect gets a message for each of its SIM_FRAME requests.</summary>
    public static void NextFrame()
    {
        SimConnect[] sessions;
        lock (Sessions) sessions = [.. Sessions];
        foreach (var session in sessions) session.SendFrame();
    }

    public static void SetValue(string datumName, double value)
    {
        lock (Values) Values[datumName] = value;
    }

    internal static double GetValue(string datumName)
    {
        lock (Values) return Values.GetValueOrDefault(datumName);
    }

    internal static bool Open(SimConnect session)
    {
        lock (Sessions)
        {
            if (_isRunning) Sessions.Add(session);
            return _isRunning;
        }
    }

    internal static void Close(SimConnect session)
    {
        lock (Sessions) Sessions.Remove(session);
    }
}
