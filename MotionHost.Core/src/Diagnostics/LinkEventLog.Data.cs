namespace MotionHost.Core.Diagnostics;

using System;
using System.Collections.Generic;

public sealed partial class LinkEventLog
{
    /// <summary>Records one event, overwriting the oldest once the log is full.</summary>
    public void Add(LinkEvent e)
    {
        lock (_gate)
        {
            // The slot at _next holds the oldest event once wrapped, so this overwrite drops
            // exactly one event.
            _buffer[_next] = e;
            _next = (_next + 1) % Capacity;

            // _next returns to 0 only after slot Capacity − 1 is written, so this marks the first
            // full lap.
            if (_next == 0)
                _wrapped = true;

            TotalRecorded++;
        }
    }

    /// <summary>Copies the log out, oldest first.</summary>
    public IReadOnlyList<LinkEvent> Snapshot()
    {
        lock (_gate)
        {
            // Before wrapping, slots 0.._next−1 are filled in order; after, reading begins at
            // _next. With 300 slots and 305 adds, _next is 5 and the copy reads slots 5..299 then
            // 0..4.
            int count = _wrapped ? Capacity : _next;
            List<LinkEvent> list = new List<LinkEvent>(count);

            int start = _wrapped ? _next : 0;

            for (int i = 0; i < count; i++)
            {
                LinkEvent? e = _buffer[(start + i) % Capacity];

                // A slot that was never written is a gap, not an event.
                if (e is not null)
                    list.Add(e);
            }

            return list;
        }
    }

    /// <summary>Events recorded at or later than <paramref name="sinceUtc"/>, oldest first.</summary>
    public IReadOnlyList<LinkEvent> SnapshotSince(DateTime sinceUtc)
    {
        // Taken under the lock and then filtered outside it, so events added meanwhile are not
        // included.
        IReadOnlyList<LinkEvent> all = Snapshot();
        List<LinkEvent> list = new List<LinkEvent>();

        foreach (LinkEvent e in all)
        {
            // Relies on events being added in time order; the whole copy is scanned rather than
            // stopping early.
            if (e.TimeUtc >= sinceUtc)
                list.Add(e);
        }

        return list;
    }

    /// <summary>Empties the log.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Slots are nulled so the cleared events are no longer held, and Snapshot skips them
            // as gaps.
            Array.Clear(_buffer, 0, _buffer.Length);
            _next = 0;
            _wrapped = false;
        }
    }

    /// <summary>The slots; <see cref="_next"/> is where the oldest lives once the log has wrapped.</summary>
    private readonly LinkEvent?[] _buffer = new LinkEvent[Capacity];
}
