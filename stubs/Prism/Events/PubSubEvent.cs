// Stands in for the Prism package here; it is not Prism. Written from how MotionHost calls it.
namespace Prism.Events;

/// <summary>
/// Keeps the subscribers of one event. Subscribers are held strongly, for as long as the event
/// (normally the application's) lives, and are called in subscription order on the publishing
/// thread.
/// </summary>
public abstract class EventBase
{
    private readonly List<Delegate> _subscribers = new();

    protected void AddSubscriber(Delegate action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_subscribers) _subscribers.Add(action);
    }

    protected Delegate[] Subscribers()
    {
        lock (_subscribers) return _subscribers.ToArray();
    }
}

/// <summary>An event without a payload.</summary>
public class PubSubEvent : EventBase
{
    public void Subscribe(Action action) => AddSubscriber(action);

    public void Publish()
    {
        foreach (var subscriber in Subscribers())
            ((Action)subscriber)();
    }
}

/// <summary>An event that carries a payload of type <typeparamref name="TPayload"/>.</summary>
public class PubSubEvent<TPayload> : EventBase
{
    public void Subscribe(Action<TPayload> action) => AddSubscriber(action);

    public void Publish(TPayload payload)
    {
        foreach (var subscriber in Subscribers())
            ((Action<TPayload>)subscriber)(payload);
    }
}
