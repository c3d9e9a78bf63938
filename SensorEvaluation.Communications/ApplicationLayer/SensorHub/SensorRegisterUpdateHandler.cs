namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// Represents the method that will handle sensor register updatehandler.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="sensorId">Sensor Id.</param>
    /// <param name="address">Register address.</param>
    /// <param name="value">Register value.</param>
    public delegate void SensorRegisterUpdateHandler(object sender, string sensorId, int address, int value);
}
