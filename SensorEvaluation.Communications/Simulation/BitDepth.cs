namespace SensorEvaluation.Communications.Simulation
{
    /// <summary>
    /// Specifies number of valid data in a binary message.
    /// </summary>
    public enum BitDepth
    {
        /// <summary>
        /// 8 bit is valid.
        /// </summary>
        DEPTH_8BIT = 8,

        /// <summary>
        /// 16 bit is valid.
        /// </summary>
        DEPTH_16BIT = 16,

        /// <summary>
        /// 24 bit is valid.
        /// </summary>
        DEPTH_24BIT = 24,

        /// <summary>
        /// All 32 bit is valid.
        /// </summary>
        DEPTH_32BIT = 32,
    }
}
