namespace SensorEvaluation.Communications.Simulation
{
    using ApplicationLayer;

    /// <summary>
    /// All constants and keywords used in SensorHub Protocol.
    /// </summary>
    public static class SesProtocolMessages
    {
        /// <summary>
        /// hello message format.
        /// </summary>
        public const string HELLO_MSG = "{\"pt\":\"urn:{557C199C-D246-43D5-8079-A68986BBAEB1}\",\"uuid\":\"\",\"username\":\"\"}";

        /// <summary>
        /// info message format.
        /// </summary>
        public const string INFO_MSG = "{{\"name\":\"{0}\",\"manufacturer\":\"{1}\",\"protocol\":\"{2}\",\"fw\":\"{3}\",\"baud\":115200,\"sensors\":[{4}]}}";

        /// <summary>
        /// sensor info message format.
        /// </summary>
        public const string SINFO_MSG = "{{\"id\":\"{0}\",\"manufacturer\":\"{1}\",\"type\":\"{2}\",\"chip_id\":{3},\"port\":{4},\"dds\":[{5}]}}";

        /// <summary>
        /// descriptor for a sensor data.
        /// </summary>
        public const string DATA_DESCRIPTOR = "{{\"name\":\"{0}\", \"id\":\"{1}\", \"type\":\"{2}\",\"unit\":\"{3}\"}}";

        /// <summary>
        /// modes message format.
        /// </summary>
        public const string MODES_MSG = "{{\"modes\":{0}}}";

        /// <summary>
        /// mode message format.
        /// </summary>
        public const string MODE_MSG = "{{\"name\":\"{0}\",\"cmd\":\"{1}\",\"unit\":\"{2}\",\"val\":[{3}],\"relates\":[{4}]}}";

        /// <summary>
        /// mode value message format.
        /// </summary>
        public const string MODE_VAL_MSG = "{{\"sid\":\"{0}\",\"md\":\"{1}\",\"val\":\"{2}\"}}";

        /// <summary>
        /// error message: incorrect sensor info message format.
        /// </summary>
        public const string SINFO_MESSAGE_FORMAT_ERROR = "sinfo message format error";

        /// <summary>
        /// error message: incorrect start sensor message format.
        /// </summary>
        public const string START_SENSOR_FORMAT_ERROR = "start_sensor message format error";

        /// <summary>
        /// error message: incorrect stop sensor message format.
        /// </summary>
        public const string STOP_SENSOR_FORMAT_ERROR = "stop_sensor message format error";

        /// <summary>
        /// register message format.
        /// </summary>
        public const string REGISTER_MSG = "{{\"registers\":{0}}}";
    }
}
