// The code names this namespace both `EventAggregator` and `SensorEvaluation.EventAggregator`.
// Inside the SensorEvaluation namespaces both names lead here; the global `EventAggregator` below only lets
// `using EventAggregator;` compile, and the global using gives those files the types declared here.
global using SensorEvaluation.EventAggregator;

namespace EventAggregator
{
}

namespace SensorEvaluation.EventAggregator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The one event aggregator: calls every subscriber of an event's type, in the publisher's thread.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        /// <summary>
        /// The key is the closed ISubscriber&lt;T&gt; type, so an object implementing two of them
        /// sits in two lists.
        /// </summary>
        private readonly Dictionary<Type, List<object>> _subscribers = new Dictionary<Type, List<object>>();
        private readonly object _lock = new object();

        public static EventAggregator Instance { get; } = new EventAggregator();

        /// <summary>
        /// Registers the subscriber for every <see cref="ISubscriber{TEvent}"/> it implements.
        /// </summary>
        public void SubscribeEvent(object subscriber)
        {
            // Subscribing the same object twice adds it twice, and it is then called twice per
            // event.
            var subscriberTypes = subscriber.GetType().GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISubscriber<>));
            lock (this._lock)
            {
                foreach (var subscriberType in subscriberTypes)
                {
                    if (!this._subscribers.TryGetValue(subscriberType, out var subscribers))
                    {
                        this._subscribers[subscriberType] = subscribers = new List<object>();
                    }

                    subscribers.Add(subscriber);
                }
            }
        }

        public void PublishEvent<TEvent>(TEvent eventToPublish)
        {
            List<object> subscribers;
            lock (this._lock)
            {
                // The lookup is by the exact static TEvent. Publishing a derived event through its
                // own type does not reach subscribers of its base type.
                if (!this._subscribers.TryGetValue(typeof(ISubscriber<TEvent>), out subscribers))
                {
                    return;
                }

                // Copied under the lock so handlers run outside it and may subscribe during a
                // publish without changing the list being walked.
                subscribers = subscribers.ToList();
            }

            foreach (var subscriber in subscribers.OfType<ISubscriber<TEvent>>())
            {
                // An exception in a handler skips the remaining subscribers and reaches the
                // publisher.
                subscriber.OnEventHandler(eventToPublish);
            }
        }
    }
}
