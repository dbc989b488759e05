/*
 * Feeds Microsoft Flight Simulator into the shared SimConnect source. The constructor wires the
 * connector's Connected, Disconnected and DataReceived events to the base class, which raises the
 * host's events and restarts the connector after a drop. The connection state is read from the
 * connector, and each frame passes through OnFrame into the raw values and interpolators.
 */
using MotionHost.MFS;
using MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Microsoft Flight Simulator through its SimConnect link (MotionHost.MFS.Connector).
/// </summary>
public sealed class GameSourceMFS : GameSourceSimConnect
{
    /// <summary>
    /// Created on first use, so every caller shares one instance and one connector; the private
    /// constructor allows no other.
    /// </summary>
    private static GameSourceMFS? _default;
    public static GameSourceMFS Default => _default ??= new GameSourceMFS();

    public override string LicenseKey { get; } = "Game Source(Microsoft Flight Simulator)";

    private readonly Connector _connector = new();

    private GameSourceMFS() : base(MFSSettings.Default)
    {
        Name = "Microsoft Flight Simulator";
        _connector.Connected += Connector_Connected;
        _connector.Disconnected += Connector_Disconnected;
        _connector.DataReceived += Connector_DataReceived;
    }

    /// <summary>
    /// Both states come straight from the connector instead of a stored flag, so they stay in step
    /// with it.
    /// </summary>
    public override bool IsConnecting => _connector.IsConnecting;

    public override bool IsConnected => _connector.IsConnected;

    protected override Task ConnectorConnectAsync() => _connector.ConnectAsync();

    protected override void ConnectorDisconnect() => _connector.Disconnect();

    private void Connector_DataReceived(object? sender, ReceivedGameData e) =>
        OnFrame(e.Pitch, e.Roll, e.Yaw, e.PitchRate, e.RollRate, e.YawRate, e.AccSway, e.AccSurge, e.AccHeave);

    public override GameSettings NewDefaultGameSettings()
    {
        return new MFSSettings();
    }

    public override void Dispose()
    {
        _connector.Dispose();
    }
}
