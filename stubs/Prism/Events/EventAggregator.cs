// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
using System.Collections.Concurrent;

namespace Prism.Events;

/// <summary>Hands out one shared instance of each event type.</summary>
public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, EventBase> _events = new();

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        => (TEventType)_events.GetOrAdd(typeof(TEventType), static _ => new TEventType());
}
