/*
 * Receives Forza Horizon 5 telemetry over UDP on the loopback address, turns each packet into
 * pose, angular rate and acceleration values, and publishes both raw and time-smoothed copies
 * through the base class. Connect starts a stopwatch and the UDP client, and the client's events
 * then drive the connection state. Each received packet sets the raw properties and feeds one
 * interpolator per channel, stamped with the stopwatch time. Tick is called separately; it reads
 * those interpolators at a slightly earlier time into the properties ending in 2 and raises the
 * send event. The stopwatch is the shared clock for both paths.
 */
using MotionHost.Core;
using MotionHost.ViewModels.Settings.GameSourceSettings;
using System;
using System.Diagnostics;
using System.Net;
using ValteNo.CommonModule;

namespace MotionHost.Modules.GameData.ViewModels
{
    public class GameSourceFH5 : GameSourceBase
    {
        private static GameSourceFH5 _default;
        /// <summary>
        /// Created on first access and reused afterwards. The module registers this same instance
        /// in the container.
        /// </summary>
        public static GameSourceFH5 Default => _default ?? (_default = new GameSourceFH5());
        public override string ProcessName { get; } = "ForzaHorizon5";
        public override string LicenseKey { get; } = "Game Source(Forza Horizon 5)";
        private readonly AutoUdpClient _autoUdpClient = new AutoUdpClient();
        /// <summary>
        /// There is one interpolator per channel. The index order (pitch, roll, yaw, the three
        /// rates, sway, surge, heave) must match in AutoUdpClient_DataReceived and Tick, or
        /// smoothed values land on the wrong axis.
        /// </summary>
        private readonly InterpolatorF[] _interpolators = { new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF(), new InterpolatorF() };
        public override string UserManual { get; } = "User Manual(Forza Horizon 5 Settings)-en.html";
        private readonly Stopwatch _stopwatch = new Stopwatch();
        public GameSourceFH5()
            : base(MotionHost.ViewModels.Settings.GameSourceSettings.FH5Settings.Default)
        {
            Name = "Forza Horizon 5";
            _autoUdpClient.TimeoutInMilliseconds = 20000;
            _autoUdpClient.LocalIp = IPAddress.Parse("127.0.0.1");
            _autoUdpClient.LocalPort = 20777;
            _autoUdpClient.Connected += _autoUdpClient_Connected;
            _autoUdpClient.Disconnected += _autoUdpClient_Disconnected;
            _autoUdpClient.DataReceived += AutoUdpClient_DataReceived;
        }

        public override void NavigatedTo() { }
        public override void NavigatedFrom() { }
        public override bool IsConnecting => _autoUdpClient.IsConnecting;
        public override bool IsConnected => _autoUdpClient.IsConnected;

        public override void Connect()
        {
            Serilog.Log.Information("GameSourceFH5 Connect started");
            IsWorking = true;
            // Start resumes a stopped stopwatch rather than resetting it, so timestamps keep
            // growing across reconnects and never go back.
            _stopwatch.Start();
            _autoUdpClient.StartTryingConnect();
        }

        private void _autoUdpClient_Connected(object sender, ReadOnlyMemory<byte> e)
        {
            // Connected is raised before Start, so listeners see the source connected before
            // motion begins.
            RaiseConnected();
            RaiseStart();
        }

        public override void Disconnect()
        {
            // IsWorking is cleared first, then the client is stopped, and Stop is raised before
            // Disconnected, the same order the client-driven disconnect path uses.
            IsWorking = false;
            _autoUdpClient.Disconnect();
            RaiseStop();
            RaiseDisconnected();
        }

        private void _autoUdpClient_Disconnected(object sender, EventArgs e)
        {
            // The clock is paused while disconnected. Each interpolator is reset so that samples
            // from the previous session are not mixed with new ones once timestamps resume.
            _stopwatch.Stop();
            RaiseStop();
            RaiseDisconnected();
            foreach (var interpolatorF in _interpolators)
            {
                interpolatorF.Reset();
            }
        }

        private void AutoUdpClient_DataReceived(object sender, ReceivedInfo e)
        {
            // Packets of any other length are dropped without setting values or raising any event.
            if (e.Data.Length != 324) return;
            DataToHost dataToHost = FH5Calculator.CalculatePose(e.Data.Span);
            Pitch = dataToHost.Pitch;
            Roll = dataToHost.Roll;
            Yaw = dataToHost.Yaw;
            PitchRate = dataToHost.PitchRate;
            RollRate = dataToHost.RollRate;
            YawRate = dataToHost.YawRate;
            AccSway = dataToHost.AccSway;
            AccSurge = dataToHost.AccSurge;
            AccHeave = dataToHost.AccHeave;
            IsRaceOn = dataToHost.IsRaceOn;

            // All nine channels share one timestamp in stopwatch milliseconds, taken after the
            // values are set. This is the same clock Tick reads.
            long time = _stopwatch.ElapsedMilliseconds;
            _interpolators[0].AddData(Pitch, time);
            _interpolators[1].AddData(Roll, time);
            _interpolators[2].AddData(Yaw, time);
            _interpolators[3].AddData(PitchRate, time);
            _interpolators[4].AddData(RollRate, time);
            _interpolators[5].AddData(YawRate, time);
            _interpolators[6].AddData(AccSway, time);
            _interpolators[7].AddData(AccSurge, time);
            _interpolators[8].AddData(AccHeave, time);

            RaiseDataReceived();

        }

        public override GameSettings NewDefaultGameSettings() => new MotionHost.ViewModels.Settings.GameSourceSettings.FH5Settings();
        public override void Tick()
        {
            // The interpolators are sampled 40 ms behind the current clock; for example, at
            // stopwatch 1000 ms each channel is read at 960 ms. The raw values set on receipt are
            // left untouched here.
            double time = _stopwatch.ElapsedMilliseconds - 40d;
            Pitch2 = _interpolators[0].Tick(time);
            Roll2 = _interpolators[1].Tick(time);
            Yaw2 = _interpolators[2].Tick(time);
            PitchRate2 = _interpolators[3].Tick(time);
            RollRate2 = _interpolators[4].Tick(time);
            YawRate2 = _interpolators[5].Tick(time);
            AccSway2 = _interpolators[6].Tick(time);
            AccSurge2 = _interpolators[7].Tick(time);
            AccHeave2 = _interpolators[8].Tick(time);
            RaiseSendData();
        }


        public override void Dispose()
        {
            _autoUdpClient.Dispose();
        }
    }
}
