namespace SensorEvaluation.EventAggregator
{
    /// <summary>
    /// Passes published events to their subscribers.
    /// </summary>
    public interface IEventAggregator
    {
        void SubscribeEvent(object subscriber);

        void PublishEvent<TEvent>(TEvent eventToPublish);
    }
}
