namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// Register Mesage.
    /// </summary>
    internal class Registers
    {
        /// <summary>
        /// The register value to be sent.
        /// </summary>
        public int registers;
    }
}
