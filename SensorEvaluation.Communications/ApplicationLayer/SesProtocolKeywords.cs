namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// All constants and keywords used in SensorHub Protocol.
    /// </summary>
    public static class SesProtocolKeywords
    {
        /// <summary>
        /// Protocol type.
        /// </summary>
        public const string PROTOCOL_TYPE = "pt";

        /// <summary>
        /// username.
        /// </summary>
        public const string USERNAME = "username";

        /// <summary>
        /// uuid.
        /// </summary>
        public const string UUID = "uuid";

        /// <summary>
        /// set keyword.
        /// </summary>
        public const string SET = "set";

        /// <summary>
        /// get keyword.
        /// </summary>
        public const string GET = "get";

        /// <summary>
        /// start keyword.
        /// </summary>
        public const string START = "start";

        /// <summary>
        /// stop keyword.
        /// </summary>
        public const string STOP = "stop";

        /// <summary>
        /// start_sensor keyword.
        /// </summary>
        public const string START_SENSOR = "start_sensor";

        /// <summary>
        /// stop_sensor keyword.
        /// </summary>
        public const string STOP_SENSOR = "stop_sensor";

        /// <summary>
        /// hello keyword.
        /// </summary>
        public const string HELLO = "hello";

        /// <summary>
        /// info keyword.
        /// </summary>
        public const string INFO = "info";

        /// <summary>
        /// sinfo keyword.
        /// </summary>
        public const string SensorInfo = "sinfo";

        /// <summary>
        /// variables keyword.
        /// </summary>
        public const string VARIABLES = "variables";

        /// <summary>
        /// variable keyword.
        /// </summary>
        public const string VARIABLE = "variable";

        /// <summary>
        /// registers keyword.
        /// </summary>
        public const string REGISTERS = "registers";

        /// <summary>
        /// register keyword.
        /// </summary>
        public const string REGISTER = "register";

        /// <summary>
        /// alive keyword.
        /// </summary>
        public const string ALIVE = "alive";

        /// <summary>
        /// set_mode keyword.
        /// </summary>
        public const string SET_MODE = "set_mode";

        /// <summary>
        /// modes keyword.
        /// </summary>
        public const string MODES = "modes";

        /// <summary>
        /// mode keyword.
        /// </summary>
        public const string MODE = "mode";

        /// <summary>
        /// ack keyword.
        /// </summary>
        public const string ACK = "ack";

        /// <summary>
        /// nack keyword.
        /// </summary>
        public const string NACK = "nack";

        /// <summary>
        /// apply_all keyword.
        /// </summary>
        public const string APPLY_ALL = "apply_all";

        /// <summary>
        /// get_all_modes keyword.
        /// </summary>
        public const string GET_ALL_MODES = "get_all_modes";
    }
}
