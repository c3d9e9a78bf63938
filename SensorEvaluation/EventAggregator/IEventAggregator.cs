namespace SensorEvaluation.EventAggregator
{
    /// <summary>
    /// Registers subscribers for the events they handle.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Takes object; the events handled are the subscriber's ISubscriber&lt;TEvent&gt;
        /// implementations.
        /// </summary>
        void SubscribeEvent(object subscriber);
    }
}
