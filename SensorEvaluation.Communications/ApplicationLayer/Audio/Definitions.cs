namespace SensorEvaluation.Communications.ApplicationLayer.Audio
{
    /// <summary>
    /// Microphone channel.
    /// </summary>
    public enum MicChannel
    {
        /// <summary>
        /// right microphone.
        /// </summary>
        ChannelRight = 0,

        /// <summary>
        /// left microphone.
        /// </summary>
        ChannelLeft = 1,
    }

    /// <summary>
    /// Microphone position.
    /// </summary>
    public enum MicPosition
    {
        /// <summary>
        /// Xadow main board microphone 1.
        /// </summary>
        Xa1Mic1 = 0,

        /// <summary>
        /// Xadow main board microphone 2.
        /// </summary>
        Xa1Mic2 = 1,

        /// <summary>
        /// Xadow additional board microphone 1.
        /// </summary>
        Xa2Mic1 = 2,

        /// <summary>
        /// Xadow additional board microphone 2.
        /// </summary>
        Xa2Mic2 = 3,
    }
}
