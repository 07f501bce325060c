// Stands in for Prism (Prism.Events): PubSubEvent<T>, written from the callers.
namespace Prism.Events
{
    /// <summary>An event type; the callers derive their events from it and neither subscribe nor publish.</summary>
    public class PubSubEvent<TPayload>
    {
    }
}
