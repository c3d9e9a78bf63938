namespace SensorEvaluation.Communications
{
    /// <summary>
    /// Represents the communication interface.
    /// </summary>
    public interface ICommunicationPort
    {
        /// <summary>
        /// Event for ascii data received.
        /// </summary>
        event ReceivedEventHandler AsciiDataReceived;

        /// <summary>
        /// Event for binary data received.
        /// </summary>
        event ReceivedEventHandler BinaryDataReceived;

        /// <summary>
        /// Open.
        /// </summary>
        void Open();

        /// <summary>
        /// Close.
        /// </summary>
        void Close();

        /// <summary>
        /// Gets a value indicating whether IsOpen.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Write.
        /// </summary>
        /// <param name="bytes">Bytes.</param>
        void Write(byte[] bytes);

        /// <summary>
        /// Flush.
        /// </summary>
        void Flush();
    }
}
