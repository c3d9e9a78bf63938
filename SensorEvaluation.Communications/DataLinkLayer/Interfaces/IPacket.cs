namespace SensorEvaluation.Communications.DataLinkLayer
{
    /// <summary>
    /// Represents a packet.
    /// </summary>
    public interface IPacket
    {
        /// <summary>
        /// Gets the packet in bytes.
        /// </summary>
        /// <returns>Packet in bytes.</returns>
        byte[] GetBytes();

        /// <summary>
        /// Gets the payload in bytes.
        /// </summary>
        /// <returns>Payload in bytes.</returns>
        byte[] GetBytesOfPayload();

        /// <summary>
        /// Gets source.
        /// </summary>
        byte Source { get; }

        /// <summary>
        /// Gets destination.
        /// </summary>
        byte Destination { get; } 
    }
}
