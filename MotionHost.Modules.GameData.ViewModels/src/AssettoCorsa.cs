/*
 * Polls three named shared-memory blocks published by Assetto Corsa and raises typed events with
 * snapshots read from them. Start only arms a retry timer. Every two seconds that timer tries to
 * open all three mappings; once they open, it starts the physics, graphics and static-info timers,
 * runs one read of each right away, stops retrying and marks the status CONNECTED. Each data timer
 * tick copies the bytes at the start of its mapping into a struct and raises the matching event,
 * but skips the read while the status is DISCONNECTED. Stop drops the status to DISCONNECTED and
 * halts every timer; Dispose releases the timers and the mappings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MotionHost.Modules.GameData.ViewModels;

/// <summary>
/// Thrown by the read methods when the status is DISCONNECTED or the mapping has not been opened
/// yet; the Process methods catch it, so a tick that runs too early just does nothing.
/// </summary>
public class AssettoCorsaNotStartedException : Exception
{
    public AssettoCorsaNotStartedException() : base(
        "Shared Memory not connected, is Assetto Corsa running and have you run assettoCorsa.Start()?")
    {
    }
}

public class AssettoCorsa : IDisposable
{
    /// <summary>
    /// Display names for the four game status values listed here; a status not in this table is not
    /// found by a lookup.
    /// </summary>
    public static readonly Dictionary<AC_STATUS, string> StatusNameLookup = new Dictionary<AC_STATUS, string>
    {
        { AC_STATUS.AC_OFF, "Off" },
        { AC_STATUS.AC_LIVE, "Live" },
        { AC_STATUS.AC_PAUSE, "Pause" },
        { AC_STATUS.AC_REPLAY, "Replay" }
    };

    /// <summary>
    /// Fires every 2000 ms and calls ConnectToSharedMemory each time; it is stopped once all three
    /// mappings have opened.
    /// </summary>
    private readonly Timer _sharedMemoryRetryTimer;
    private AC_MEMORY_STATUS _memoryStatus;
    private AC_STATUS _gameStatus;

    public bool IsConnecting => MemoryStatus == AC_MEMORY_STATUS.CONNECTING;

    public bool IsConnected => MemoryStatus == AC_MEMORY_STATUS.CONNECTED;

    public event EventHandler MemoryStatusChanged;

    /// <summary>
    /// The setter raises MemoryStatusChanged only on a real change, so setting CONNECTING on every
    /// failed retry fires the event only the first time. Timer callbacks set this property, so
    /// handlers can run on a thread-pool thread.
    /// </summary>
    public AC_MEMORY_STATUS MemoryStatus
    {
        get => _memoryStatus;
        set
        {
            if (_memoryStatus == value) return;
            _memoryStatus = value;
            MemoryStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler<AC_STATUS> GameStatusChanged;

    /// <summary>
    /// Intervals are in milliseconds: physics is read every 10 ms, graphics and static info every
    /// 1000 ms. The closing Stop sets the status to DISCONNECTED and leaves every timer idle until
    /// Start is called.
    /// </summary>
    public AssettoCorsa()
    {
        _sharedMemoryRetryTimer = new Timer(2000);
        _sharedMemoryRetryTimer.AutoReset = true;
        _sharedMemoryRetryTimer.Elapsed += sharedMemoryRetryTimer_Elapsed;

        _physicsTimer = new Timer();
        _physicsTimer.AutoReset = true;
        _physicsTimer.Elapsed += physicsTimer_Elapsed;
        PhysicsInterval = 10;

        _graphicsTimer = new Timer();
        _graphicsTimer.AutoReset = true;
        _graphicsTimer.Elapsed += graphicsTimer_Elapsed;
        GraphicsInterval = 1000;

        _staticInfoTimer = new Timer();
        _staticInfoTimer.AutoReset = true;
        _staticInfoTimer.Elapsed += staticInfoTimer_Elapsed;
        StaticInfoInterval = 1000;

        Stop();
    }

    /// <summary>
    /// Only arms the retry timer, so the first connection attempt happens one interval (2000 ms)
    /// later, not during this call.
    /// </summary>
    public void Start()
    {
        _sharedMemoryRetryTimer.Start();
    }

    private void sharedMemoryRetryTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        ConnectToSharedMemory();
    }

    private void ConnectToSharedMemory()
    {
        // The status must become CONNECTING before the three immediate Process calls, because each
        // of them returns at once while the status is DISCONNECTED. OpenExisting throws
        // FileNotFoundException when the game has not created a mapping. In that case the data
        // timers are stopped, the retry timer keeps running and the status stays CONNECTING, so
        // the next tick tries all three again.
        try
        {
            //Get mmf files for each type.
            MemoryStatus = AC_MEMORY_STATUS.CONNECTING;

            _physicsMmf = MemoryMappedFile.OpenExisting(@"Local\acpmf_physics");
            _graphicsMmf = MemoryMappedFile.OpenExisting(@"Local\acpmf_graphics");
            _staticInfoMmf = MemoryMappedFile.OpenExisting(@"Local\acpmf_static");

            // Each data timer is started before its first read, so later updates keep their
            // schedule; static info is read first and physics last.
            _staticInfoTimer.Start();
            ProcessStaticInfo();

            _graphicsTimer.Start();
            ProcessGraphics();

            _physicsTimer.Start();
            ProcessPhysics();

            // Retrying stops only after all three reads have run, and CONNECTED is set last, so
            // MemoryStatusChanged handlers see the data events already flowing.
            _sharedMemoryRetryTimer.Stop();

            MemoryStatus = AC_MEMORY_STATUS.CONNECTED;
        }
        catch (FileNotFoundException)
        {
            _staticInfoTimer.Stop();
            _graphicsTimer.Stop();
            _physicsTimer.Stop();
        }
    }

    public void Stop()
    {
        // Setting DISCONNECTED first makes later ticks return without reading, including a tick
        // that was queued before the timers stopped.
        MemoryStatus = AC_MEMORY_STATUS.DISCONNECTED;

        _sharedMemoryRetryTimer.Stop();
        _physicsTimer.Stop();
        _graphicsTimer.Stop();
        _staticInfoTimer.Stop();
    }

    #region physics

    #region vars

    private MemoryMappedFile _physicsMmf;
    private readonly Timer _physicsTimer;

    /// <summary>
    /// Physics poll period in milliseconds, stored only in the timer itself.
    /// </summary>
    public double PhysicsInterval
    {
        get { return _physicsTimer.Interval; }
        set { _physicsTimer.Interval = value; }
    }

    #endregion

    #region event

    public event EventHandler<Physics> PhysicsUpdated;

    #endregion

    #region methods

    private void physicsTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        ProcessPhysics();
    }

    /// <summary>
    /// Catches only AssettoCorsaNotStartedException, which is thrown while the mapping is still
    /// null. PhysicsUpdated handlers run on whichever thread called this method.
    /// </summary>
    private void ProcessPhysics()
    {
        if (MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED)
        {
            return;
        }

        try
        {
            Physics physics = ReadPhysics();
            PhysicsUpdated?.Invoke(this, physics);
        }
        catch (AssettoCorsaNotStartedException)
        {
        }
    }

    private Physics ReadPhysics()
    {
        if (MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED || _physicsMmf == null)
        {
            throw new AssettoCorsaNotStartedException();
        }

        // Reads Marshal.SizeOf(Physics) bytes from offset zero of the mapping and pins that array
        // so PtrToStructure can copy from a fixed address. The pin is freed right after the copy.
        // Each call returns a new struct that does not follow later changes in shared memory.
        using (MemoryMappedViewStream mmfStream = _physicsMmf.CreateViewStream())
        using (BinaryReader reader = new BinaryReader(mmfStream))
        {
            int size = Marshal.SizeOf(typeof(Physics));

            GCHandle handle =
                GCHandle.Alloc(reader.ReadBytes(size), GCHandleType.Pinned);
            Physics data = (Physics)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(Physics));
            handle.Free();
            return data;
        }
    }

    #endregion

    #endregion

    #region graphics

    #region vars

    public double GraphicsInterval
    {
        get { return _graphicsTimer.Interval; }
        set { _graphicsTimer.Interval = value; }
    }

    private MemoryMappedFile _graphicsMmf;
    private readonly Timer _graphicsTimer;

    #endregion

    #region event

    public event EventHandler<Graphics> GraphicsUpdated;

    /// <summary>
    /// GraphicsUpdated handlers run first; GameStatusChanged then fires only when Status differs
    /// from the last seen value. The stored status is compared and updated only while at least one
    /// GraphicsUpdated handler is attached.
    /// </summary>
    protected virtual void OnGraphicsUpdated(Graphics e)
    {
        if (GraphicsUpdated != null)
        {
            GraphicsUpdated(this, e);
            if (_gameStatus != e.Status)
            {
                _gameStatus = e.Status;
                GameStatusChanged?.Invoke(this, _gameStatus);
            }
        }
    }

    #endregion

    #region methods

    private void graphicsTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        ProcessGraphics();
    }

    private void ProcessGraphics()
    {
        if (MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED)
        {
            return;
        }

        try
        {
            Graphics graphics = ReadGraphics();
            OnGraphicsUpdated(graphics);
        }
        catch (AssettoCorsaNotStartedException)
        {
        }
    }

    private Graphics ReadGraphics()
    {
        if (MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED || _graphicsMmf == null)
        {
            throw new AssettoCorsaNotStartedException();
        }

        // Uses the same read pattern as ReadPhysics, sized by Marshal.SizeOf(Graphics).
        using (MemoryMappedViewStream mmfStream = _graphicsMmf.CreateViewStream())
        using (BinaryReader reader = new BinaryReader(mmfStream))
        {
            int size = Marshal.SizeOf(typeof(Graphics));

            GCHandle handle =
                GCHandle.Alloc(reader.ReadBytes(size), GCHandleType.Pinned);
            Graphics data = (Graphics)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(Graphics));
            handle.Free();
            return data;
        }
    }

    #endregion

    #endregion

    #region static_info

    #region vars

    public double StaticInfoInterval
    {
        get { return _staticInfoTimer.Interval; }
        set { _staticInfoTimer.Interval = value; }
    }

    private MemoryMappedFile _staticInfoMmf;
    private readonly Timer _staticInfoTimer;

    #endregion

    #region event

    public event EventHandler<StaticInfo> StaticInfoUpdated;

    #endregion

    #region methods

    private void staticInfoTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        ProcessStaticInfo();
    }

    /// <summary>
    /// Uses the same guard and catch as ProcessPhysics; StaticInfoUpdated receives a struct on
    /// every tick, even when its contents have not changed.
    /// </summary>
    private void ProcessStaticInfo()
    {
        if (MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED)
        {
            return;
        }

        try
        {
            StaticInfo staticInfo = ReadStaticInfo();
            StaticInfoUpdated?.Invoke(this, staticInfo);
        }
        catch (AssettoCorsaNotStartedException)
        {
        }
    }

    private StaticInfo ReadStaticInfo()
    {
        if (MemoryStatus == AC_MEMORY_STATUS.DISCONNECTED || _staticInfoMmf == null)
        {
            throw new AssettoCorsaNotStartedException();
        }

        // Uses the same read pattern, sized by Marshal.SizeOf(StaticInfo).
        using (MemoryMappedViewStream mmfStream = _staticInfoMmf.CreateViewStream())
        using (BinaryReader reader = new BinaryReader(mmfStream))
        {
            int size = Marshal.SizeOf(typeof(StaticInfo));

            GCHandle handle =
                GCHandle.Alloc(reader.ReadBytes(size), GCHandleType.Pinned);
            StaticInfo data = (StaticInfo)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(StaticInfo));
            handle.Free();
            return data;
        }
    }

    #endregion

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Disposes without calling Stop; mappings that were never opened are still null and are
    /// skipped by the null-conditional calls.
    /// </summary>
    public void Dispose()
    {
        //release managed resources
        _sharedMemoryRetryTimer.Dispose();
        _physicsMmf?.Dispose();
        _physicsTimer.Dispose();
        _graphicsMmf?.Dispose();
        _graphicsTimer.Dispose();
        _staticInfoMmf?.Dispose();
        _staticInfoTimer.Dispose();
    }

    #endregion
}
