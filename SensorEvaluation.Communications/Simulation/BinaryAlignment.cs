namespace SensorEvaluation.Communications.Simulation
{
    /// <summary>
    /// Specifies how much data in a binary message is valid.
    /// </summary>
    public enum BinaryAlignment
    {
        /// <summary>
        /// Left means MSB.
        /// </summary>
        LEFT_ALIGNED,

        /// <summary>
        /// Right means LSB.
        /// </summary>
        RIGHT_ALIGNED
    }
}
