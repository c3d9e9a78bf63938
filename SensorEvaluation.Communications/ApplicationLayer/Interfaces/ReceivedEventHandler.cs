namespace SensorEvaluation.Communications
{
    /// <summary>
    /// Represents the method that will handle receive event from communication interface.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="receivedPacket">Packet passed to the subscriber.</param>
    public delegate void ReceivedEventHandler(object sender, object receivedPacket);
}
