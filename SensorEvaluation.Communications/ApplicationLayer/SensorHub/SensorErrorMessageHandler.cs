namespace SensorEvaluation.Communications.ApplicationLayer
{
    using Models.SensorHubModels;

    /// <summary>
    /// Represents the method that will handle sensor error message received event.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="message">Error message.</param>
    public delegate void SensorErrorMessageHandler(object sender, SensorErrorMessage message);
}
