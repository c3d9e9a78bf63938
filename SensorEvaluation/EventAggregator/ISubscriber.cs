namespace SensorEvaluation.EventAggregator
{
    /// <summary>
    /// Receives the published events of type <typeparamref name="TEvent"/>.
    /// </summary>
    public interface ISubscriber<TEvent>
    {
        /// <summary>
        /// AudioChartViewModel implements this for SensorHubDisconnectedEvent,
        /// AudioSettingsViewModel for SensorModeValuesUpdated.
        /// </summary>
        void OnEventHandler(TEvent e);
    }
}
