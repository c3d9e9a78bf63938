namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// Mode Mesage.
    /// </summary>
    internal class Modes
    {
        /// <summary>
        /// The mode value to be sent.
        /// </summary>
        public int modes;
    }
}
