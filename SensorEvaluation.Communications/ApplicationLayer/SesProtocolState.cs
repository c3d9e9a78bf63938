namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// Descibes sub state when receiving SES messages.
    /// </summary>
    public enum SesProtocolState
    {
        /// <summary>
        /// Reading hello message.
        /// </summary>
        HELLO,

        /// <summary>
        /// Reading info message.
        /// </summary>
        INFO,

        /// <summary>
        /// Reading sensor info message.
        /// </summary>
        SINFO,

        /// <summary>
        /// Reading variables message.
        /// </summary>
        VARIABLES,

        /// <summary>
        /// Reading a variable.
        /// </summary>
        VARIABLE,

        /// <summary>
        /// Start message.
        /// </summary>
        START,

        /// <summary>
        /// Stop message.
        /// </summary>
        STOP,

        /// <summary>
        /// Set register message.
        /// </summary>
        SET,

        /// <summary>
        /// Get register message.
        /// </summary>
        GET,

        /// <summary>
        /// Sensor heart beat messages.
        /// </summary>
        ALIVE,

        /// <summary>
        /// Reading a register.
        /// </summary>
        REGISTER,

        /// <summary>
        /// Reading registers.
        /// </summary>
        Registers,

        /// <summary>
        /// Reading a mode.
        /// </summary>
        MODE,

        /// <summary>
        /// Reading modes.
        /// </summary>
        MODES,

        /// <summary>
        /// Reading mode values.
        /// </summary>
        MODE_VALUES
    }
}
