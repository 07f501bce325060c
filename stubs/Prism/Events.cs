// Stands in for Prism (Prism.Events): PubSubEvent<T>, written from the callers.
namespace Prism.Events
{
    /// <summary>Identifies one subscription to an event.</summary>
    public sealed class SubscriptionToken
    {
    }

    /// <summary>An event that hands each published payload to its subscribers.</summary>
    public class PubSubEvent<TPayload>
    {
        private readonly List<(SubscriptionToken Token, Action<TPayload> Action)> _subscriptions = new();

        /// <summary>Adds a subscriber; the token removes it again.</summary>
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            var token = new SubscriptionToken();
            lock (_subscriptions)
            {
                _subscriptions.Add((token, action));
            }
            return token;
        }

        /// <summary>Removes the subscriber the token was given for.</summary>
        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Token == token);
            }
        }

        /// <summary>Hands the payload to every subscriber, in subscription order.</summary>
        public void Publish(TPayload payload)
        {
            Action<TPayload>[] actions;
            lock (_subscriptions)
            {
                actions = _subscriptions.Select(s => s.Action).ToArray();
            }
            foreach (var action in actions)
            {
                action(payload);
            }
        }
    }
}
