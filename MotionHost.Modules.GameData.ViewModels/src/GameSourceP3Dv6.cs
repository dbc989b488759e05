/*
 * Feeds Prepar3D v6 into the shared SimConnect source. The constructor hooks the connector's three
 * events to the base class, which reports connects and drops and reconnects while the source is
 * still wanted. Connection state is taken from the connector, and every frame goes through OnFrame
 * into the raw values and the interpolators Tick reads.
 */
using MotionHost.P3Dv6;
using MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Prepar3D v6 through its SimConnect link (MotionHost.P3Dv6.Connector).
/// </summary>
public sealed class GameSourceP3Dv6 : GameSourceSimConnect
{
    /// <summary>
    /// Built lazily on first access; the private constructor keeps this the only instance and so
    /// the only connector.
    /// </summary>
    private static GameSourceP3Dv6? _default;
    public static GameSourceP3Dv6 Default => _default ??= new GameSourceP3Dv6();

    public override string LicenseKey { get; } = "Game Source(Prepar3D v6)";

    private readonly Connector _connector = new();

    private GameSourceP3Dv6() : base(P3Dv6Settings.Default)
    {
        Name = "Prepar3D v6";
        _connector.Connected += Connector_Connected;
        _connector.Disconnected += Connector_Disconnected;
        _connector.DataReceived += Connector_DataReceived;
    }

    public override bool IsConnecting => _connector.IsConnecting;

    public override bool IsConnected => _connector.IsConnected;

    protected override Task ConnectorConnectAsync() => _connector.ConnectAsync();

    protected override void ConnectorDisconnect() => _connector.Disconnect();

    /// <summary>
    /// Fields are passed in OnFrame's order: the three angles, the three rates, then sway, surge
    /// and heave.
    /// </summary>
    private void Connector_DataReceived(object? sender, ReceivedGameData e) =>
        OnFrame(e.Pitch, e.Roll, e.Yaw, e.PitchRate, e.RollRate, e.YawRate, e.AccSway, e.AccSurge, e.AccHeave);

    public override GameSettings NewDefaultGameSettings()
    {
        return new P3Dv6Settings();
    }

    public override void Dispose()
    {
        _connector.Dispose();
    }
}
