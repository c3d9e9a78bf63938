namespace SensorEvaluation.Communications.DataLinkLayer
{
    /// <summary>
    /// Represents the method that will handle packet received events.
    /// </summary>
    /// <param name="sender">Object that calls the event.</param>
    /// <param name="p">Packet received.</param>
    public delegate void PacketReceivedEventHandler(object sender, Packet p);
}
