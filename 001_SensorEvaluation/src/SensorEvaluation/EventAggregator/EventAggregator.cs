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
    /// The one event aggregator: calls every living subscriber of an event's type, in the publisher's thread.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, List<WeakReference>> _subscribers = new Dictionary<Type, List<WeakReference>>();
        private readonly object _lock = new object();

        public static EventAggregator Instance { get; } = new EventAggregator();

        /// <summary>
        /// Registers the subscriber for every <see cref="ISubscriber{TEvent}"/> it implements.
        /// </summary>
        public void SubscribeEvent(object subscriber)
        {
            var subscriberTypes = subscriber.GetType().GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISubscriber<>));
            lock (this._lock)
            {
                foreach (var subscriberType in subscriberTypes)
                {
                    if (!this._subscribers.TryGetValue(subscriberType, out var subscribers))
                    {
                        this._subscribers[subscriberType] = subscribers = new List<WeakReference>();
                    }

                    subscribers.Add(new WeakReference(subscriber));
                }
            }
        }

        public void PublishEvent<TEvent>(TEvent eventToPublish)
        {
            List<WeakReference> subscribers;
            lock (this._lock)
            {
                if (!this._subscribers.TryGetValue(typeof(ISubscriber<TEvent>), out subscribers))
                {
                    return;
                }

                subscribers.RemoveAll(s => !s.IsAlive);
                subscribers = subscribers.ToList();
            }

            foreach (var subscriber in subscribers.Select(s => s.Target).OfType<ISubscriber<TEvent>>())
            {
                subscriber.OnEventHandler(eventToPublish);
            }
        }
    }
}
