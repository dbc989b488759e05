using System.Buffers;

namespace MotionHost.Core.Diagnostics;

/// <summary>What kind of thing happened on the link.</summary>
public enum LinkEventKind
{
    /// <summary>A request gave up waiting for its reply. States a fact; says nothing about the cause.</summary>
    RequestTimeout,

    /// <summary>The wire carried something the host could not interpret.</summary>
    ProtocolError,

    /// <summary>The link reached a state that allows sending.</summary>
    Up,

    /// <summary>The link was lost.</summary>
    Down,

    /// <summary>The main link received its first packet.</summary>
    Connected,

    /// <summary>The main link timed out.</summary>
    Disconnected,

    /// <summary>Two packets arrived further apart than the gap threshold.</summary>
    PacketGap,

    /// <summary>How fast the packets after a gap arrived.</summary>
    GapFollowUp,

    /// <summary>Device sequence numbers were skipped.</summary>
    PacketLoss,

    /// <summary>Handling one frame took longer than the slow-frame threshold.</summary>
    SlowFrame,
}

/// <summary>
/// One thing that happened on the link: when, what, and — once something has been
/// demonstrated — whose fault. The summary and detail are the domain's own words; this type
/// only carries them.
/// </summary>
public sealed class LinkEvent
{
    /// <summary>Records something that happened now.</summary>
    public LinkEvent(
        LinkEventKind kind,
        string summary,
        string? detail = null,
        LinkFaultSide side = LinkFaultSide.Unknown)
    {
        // Stamped at construction, not when added, so an event built earlier and added later keeps
        // its earlier time.
        TimeUtc = DateTime.UtcNow;
        Kind = kind;
        Summary = summary;
        Detail = detail;
        Side = side;
    }

    /// <summary>When it happened, in UTC.</summary>
    public DateTime TimeUtc { get; }

    /// <summary>When it happened, in local time.</summary>
    public DateTime TimeLocal
    {
        // Converted on each read, so it follows the machine's current time-zone settings.
        get { return TimeUtc.ToLocalTime(); }
    }

    /// <summary>What kind of thing happened.</summary>
    public LinkEventKind Kind { get; }

    /// <summary>One line of the domain's own words.</summary>
    public string Summary { get; }

    /// <summary>The reasoning behind the judgement, when the domain supplied some.</summary>
    public string? Detail { get; }

    /// <summary>Whose fault this showed, or <see cref="LinkFaultSide.Unknown"/> if nothing has.</summary>
    public LinkFaultSide Side { get; }
}

/// <summary>
/// A fixed-depth log of what the link has done.
///
/// Once full, the oldest events are overwritten. <see cref="Snapshot"/> hands back a copy,
/// so reading it never exposes the log's live state.
/// </summary>
public sealed partial class LinkEventLog
{
    /// <summary>How many events are kept. Older ones are overwritten, never blocked on.</summary>
    public const int Capacity = 300;

    /// <summary>Guards the slots and counters.</summary>
    private readonly object _gate = new object();

    /// <summary>Where the next event goes; once the log has wrapped, also where the oldest lives.</summary>
    private int _next;
    /// <summary>
    /// Set once the first full lap ends; after that all Capacity slots hold events and _next alone
    /// cannot tell full from empty.
    /// </summary>
    private bool _wrapped;

    /// <summary>Every event ever added, including the ones since overwritten.</summary>
    public long TotalRecorded
    {
        // Unlike the slot count, this keeps growing past Capacity and is not reset by Clear, so it
        // tells how many events were ever lost to overwriting.
        get;

        private set;
    }
}
