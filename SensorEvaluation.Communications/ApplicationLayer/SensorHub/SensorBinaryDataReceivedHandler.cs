namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// Represents the method that will handle sensor binary data received events.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="data">Data received.</param>
    public delegate void SensorBinaryDataReceivedHandler(object sender, ISensorData<byte[]> data);
}
