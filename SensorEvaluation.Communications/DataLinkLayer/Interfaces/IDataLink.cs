namespace SensorEvaluation.Communications.DataLinkLayer
{
    /// <summary>
    /// Represents the Sensor Data Link transmitting and receiving unit.
    /// </summary>
    public interface IDataLink
    {
        /// <summary>
        /// Event for receiving packet.
        /// </summary>
        event PacketReceivedEventHandler PacketReceived;

        /// <summary>
        /// Event for receiving binary packet.
        /// </summary>
        event PacketReceivedEventHandler BinaryPacketReceived;

        /// <summary>
        /// Transmit a packet.
        /// </summary>
        /// <param name="data">Packet to transmit.</param>
        void Transmit(IPacket data);

        /// <summary>
        /// Connect the data link layer.
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnect the data link layer.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Check if the transmitting and receiving unit is connected.
        /// </summary>
        /// <returns>true if connected.</returns>
        bool IsConnected();

        /// <summary>
        /// Flush the transmitting and receiving unit.
        /// </summary>
        void Flush();
    }
}
