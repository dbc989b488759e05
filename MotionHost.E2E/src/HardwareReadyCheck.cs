/*
 * Decides whether an E2E run may start and which optional devices are present. ProbeAsync judges
 * the platform by its connection and status validity. It probes the joystick and external IO at
 * the same time, each with a 3000 ms limit, and reads the turntable's connection flag.
 * ConfirmAsync runs the probe and stops with a message if the platform is offline. Otherwise it
 * asks the user and returns the user's answer as Proceed.
 */
using MotionHost.Core;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.Modules.Joystick.ViewModels;
using Prism.Ioc;
using Serilog;

namespace MotionHost.E2E;

/// <summary>
/// 开跑前的硬件就绪检查: 运动平台必须在线, 摇杆 / 转盘 / 外部IO 只记是否就绪, 缺失的由场景的硬件闸门跳过。
/// </summary>
public static class HardwareReadyCheck
{
    /// <summary>摇杆与外部IO 的探测时限。</summary>
    private const int ProbeTimeoutMs = 3000;

    public sealed class HardwareReadyResult
    {
        /// <summary>可以开跑: 平台在线(交互确认时还要用户点了确定)。</summary>
        public bool Proceed { get; init; }
        public bool JoystickReady { get; init; }
        public bool TurntableReady { get; init; }
        public bool ExternalIoReady { get; init; }
    }

    public static async Task<HardwareReadyResult> ProbeAsync(IContainerProvider container)
    {
        var motionBase = container.Resolve<MotionBase>();
        var io = ExternalIOClient.Default;
        // Both probes start before either is awaited, so their timeouts overlap instead of adding
        // up.
        var joystick = ProbeJoystickAsync();
        // An IO client that is already connected counts as ready without a network check.
        // Otherwise only TCP reachability of its configured server is tested.
        var externalIo = io.IsConnected
            ? Task.FromResult(true)
            : E2EManifest.IsTcpReachableAsync(io.ServerHost, io.ServerPort, ProbeTimeoutMs);

        var result = new HardwareReadyResult
        {
            Proceed = motionBase.IsConnected && motionBase.IsStatusWordValid,
            JoystickReady = await joystick,
            TurntableReady = TurntableClient.Default.IsConnected,
            ExternalIoReady = await externalIo,
        };
        Log.Information("[E2E] 硬件就绪: 平台 {Platform} / 摇杆 {Joystick} / 转盘 {Turntable} / 外部IO {ExternalIo}",
            result.Proceed, result.JoystickReady, result.TurntableReady, result.ExternalIoReady);
        return result;
    }

    /// <summary>
    /// 交互式开跑前的确认: 探测一遍, 平台不在线就提示并不开跑; 否则把就绪情况连同说明交给用户确认。
    /// </summary>
    public static async Task<HardwareReadyResult> ConfirmAsync(IE2EHost host, IContainerProvider container,
        string title, string message, string notes)
    {
        var probe = await ProbeAsync(container);
        if (!probe.Proceed)
        {
            await host.ShowMessageAsync(title, "运动平台未连接, 请先连上平台再开始。", warning: true);
            // The probe comes back unchanged with Proceed false, so the caller does not start the
            // run.
            return probe;
        }

        static string Mark(bool ready) => ready ? "✔ 就绪" : "✘ 未就绪";
        var confirmed = await host.ConfirmAsync(title,
            $"{message.Trim()}\n\n摇杆: {Mark(probe.JoystickReady)}\n转盘: {Mark(probe.TurntableReady)}\n外部IO: {Mark(probe.ExternalIoReady)}\n\n{notes.Trim()}");
        return new HardwareReadyResult
        {
            Proceed = confirmed,
            JoystickReady = probe.JoystickReady,
            TurntableReady = probe.TurntableReady,
            ExternalIoReady = probe.ExternalIoReady,
        };
    }

    /// <summary>用一个临时摇杆客户端按摇杆设置里的地址连一次: 读到数据即就绪, 第一次出错或超时即未就绪。</summary>
    private static async Task<bool> ProbeJoystickAsync()
    {
        // The finally block turns IsEnable off whatever the outcome, including an exception.
        var client = new Joystick6AxesClient { IsEnable = true };
        try
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(ProbeTimeoutMs);
            // Polls every 100 ms until the first of: connected, a non-empty ErrorMsg, or the
            // deadline.
            while (!client.IsConnected && string.IsNullOrEmpty(client.ErrorMsg) && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            return client.IsConnected;
        }
        finally
        {
            client.IsEnable = false;
        }
    }
}
