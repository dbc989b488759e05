/*
 * A Prism aggregator event that carries one string payload to its subscribers.
 */
using Prism.Events;

namespace MotionHost.ViewModels
{
    public class LanguageChangedEvent : PubSubEvent<string>
    {
    }
}
