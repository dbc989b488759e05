/*
 * Binds the simulator to a window. It builds 4 rows of 6 SimulatedSeat items that forward checkbox
 * changes to the simulator, exposes start and stop commands, and polls the simulator every 200 ms
 * to mirror IsRunning and SentCount. Polling is needed because the simulator can stop on its own
 * when binding fails, and SentCount changes on the send task without notifications. Values are
 * read on the timer thread and assigned on the UI thread when the platform provides a dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MotionHost.Core;
using MotionHost.ViewModels;
using Prism.Commands;

namespace MotionHost.Modules.CinemaSeat.ViewModels;

/// <summary>
/// 影院凳仿真窗口的 ViewModel：4 排 × 6 座位复选框（勾选即异常）+ 启停仿真。
/// </summary>
public class CinemaSeatSimulatorViewModel : ViewModelBase, IDisposable
{
    /// <summary>运行状态刷新间隔（毫秒），让按钮状态反映真实 <see cref="CinemaSeatSimulator.IsRunning"/>。</summary>
    private const int RefreshIntervalMs = 200;

    private readonly CinemaSeatSimulator _simulator = new();
    private readonly Timer _refreshTimer;

    public CinemaSeatSimulatorViewModel()
    {
        var rows = new List<SimulatedSeatRow>(4);
        for (int row = 1; row <= 4; row++)
        {
            var seats = new List<SimulatedSeat>(6);
            for (int number = 1; number <= 6; number++)
            {
                // Every seat shares the one simulator, so each checkbox writes into the same flag
                // array.
                seats.Add(new SimulatedSeat(row, number, _simulator));
            }

            rows.Add(new SimulatedSeatRow(row, seats));
        }

        Rows = rows;

        // The timer starts with the view model and runs until Dispose, whether or not the
        // simulator is running.
        _refreshTimer = new Timer(_ => RefreshOnUI(), null,
            TimeSpan.FromMilliseconds(RefreshIntervalMs), TimeSpan.FromMilliseconds(RefreshIntervalMs));
    }

    /// <summary>24 个座位复选框（按排分组）。</summary>
    public IReadOnlyList<SimulatedSeatRow> Rows { get; }

    private bool _isRunning;
    /// <summary>仿真发送是否正在运行。</summary>
    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            if (_isRunning == value) return;
            _isRunning = value;
            OnPropertyChanged(nameof(IsRunning));
        }
    }

    private long _sentCount;
    /// <summary>累计已发送帧数（界面展示用）。</summary>
    public long SentCount
    {
        get => _sentCount;
        private set
        {
            if (_sentCount == value) return;
            _sentCount = value;
            OnPropertyChanged(nameof(SentCount));
        }
    }

    /// <summary>目标监听端口（对应设置页 <see cref="CinemaSeatSettings.LocalPort"/>），下次启动仿真时生效。</summary>
    public int TargetPort
    {
        get => _simulator.TargetPort;
        set
        {
            // A change made while running does not reach the current loop, which reads TargetPort
            // once when it starts.
            if (TargetPort == value) return;
            _simulator.TargetPort = value;
            OnPropertyChanged(nameof(TargetPort));
        }
    }

    private DelegateCommand? _startCommand;
    public DelegateCommand StartCommand => _startCommand ??= new DelegateCommand(() =>
    {
        _simulator.Start();
        // IsRunning is set at once for button state; a later bind failure that stops the simulator
        // shows up on the next refresh tick.
        IsRunning = _simulator.IsRunning;
    });

    private DelegateCommand? _stopCommand;
    public DelegateCommand StopCommand => _stopCommand ??= new DelegateCommand(() =>
    {
        _simulator.Stop();
        IsRunning = _simulator.IsRunning;
    });

    /// <summary>
    /// 在定时器线程上读取仿真器状态，并经平台的 UI 分发回调切回 UI 线程赋值；无该回调时直接赋值。
    /// </summary>
    private void RefreshOnUI()
    {
        // Both values are read on the timer thread before dispatching, so the UI-thread assignment
        // only copies them.
        bool running = _simulator.IsRunning;
        long sent = _simulator.SentCount;

        Action<Action>? onUI = CrossPlatform.CurrentPlatform.UIDispatcherInvoke;
        if (onUI is not null)
        {
            onUI(() =>
            {
                IsRunning = running;
                SentCount = sent;
            });
        }
        else
        {
            IsRunning = running;
            SentCount = sent;
        }
    }

    public void Dispose()
    {
        _refreshTimer.Dispose();
        // Disposing ends both the polling timer and any running send loop.
        _simulator.Stop();
    }
}

/// <summary>单个座位（排-号）的异常复选框项。</summary>
public class SimulatedSeat : ViewModelBase
{
    private readonly CinemaSeatSimulator _simulator;
    private bool _isAbnormal;

    public SimulatedSeat(int row, int number, CinemaSeatSimulator simulator)
    {
        _simulator = simulator;
        Row = row;
        Number = number;
        Index = SeatFrame.IndexOf(row, number);
        Label = $"{row}-{number}";
    }

    /// <summary>排号（1~4）。</summary>
    public int Row { get; }

    /// <summary>号位（1~6）。</summary>
    public int Number { get; }

    /// <summary>数组下标 = <c>(Row-1)*6 + (Number-1)</c>。</summary>
    public int Index { get; }

    /// <summary>复选框文本，例如「1-1」。</summary>
    public string Label { get; }

    /// <summary>该座位是否异常（绑定复选框）。</summary>
    public bool IsAbnormal
    {
        get => _isAbnormal;
        set
        {
            if (_isAbnormal == value) return;
            _isAbnormal = value;
            OnPropertyChanged(nameof(IsAbnormal));
            // The simulator is written only after a real change, so re-setting the same value
            // neither notifies nor writes.
            _simulator.SetAbnormal(Index, value);
        }
    }
}

/// <summary>一排（含 6 个座位复选框）。</summary>
public class SimulatedSeatRow
{
    public SimulatedSeatRow(int row, IReadOnlyList<SimulatedSeat> seats)
    {
        Row = row;
        Seats = seats;
    }

    /// <summary>排号（1~4）。</summary>
    public int Row { get; }

    /// <summary>该排的 6 个座位。</summary>
    public IReadOnlyList<SimulatedSeat> Seats { get; }
}
