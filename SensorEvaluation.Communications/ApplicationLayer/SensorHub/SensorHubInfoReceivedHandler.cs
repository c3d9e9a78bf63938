namespace SensorEvaluation.Communications.ApplicationLayer
{
    using Models.SensorHubModels;

    /// <summary>
    /// Represents the method that will handle sensor hub received event.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="sensorHub">Sensor hub info message.</param>
    public delegate void SensorHubInfoReceivedHandler(object sender, SensorHub sensorHub);
}
