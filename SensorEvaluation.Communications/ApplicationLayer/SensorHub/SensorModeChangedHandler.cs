namespace SensorEvaluation.Communications.ApplicationLayer
{
    using System.Collections.Generic;
    using Models;
    using Models.SensorHubModels;

    /// <summary>
    /// Represents the method that will handle sensor mode changed event.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="modeValue">Mode value.</param>
    public delegate void SensorModeChangedHandler(object sender, List<ModeValue> modeValue);
}
