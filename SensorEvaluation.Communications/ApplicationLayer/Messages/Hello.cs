namespace SensorEvaluation.Communications.ApplicationLayer
{
    using Newtonsoft.Json;

    /// <summary>
    /// Hello Message.
    /// </summary>
    internal class Hello
    {
        /// <summary>
        /// Protocol Type.
        /// </summary>
        private string pt;

        /// <summary>
        /// Uuid.
        /// </summary>
        private string uuid;

        /// <summary>
        /// username.
        /// </summary>
        private string username;

        /// <summary>
        /// Initializes a new instance of the <see cref="Hello"/> class.
        /// </summary>
        /// <param name="pt">The Protocol Type.</param>
        /// <param name="uuid">The Uuid.</param>
        /// <param name="username">The username.</param>
        public Hello(string pt, string uuid, string username)
        {
            // Values are stored without checks. Each property is marked Required.Always, so
            // Json.NET throws when a Hello with a null pt, uuid or username is serialized, or when
            // a read message lacks one of those keys or has it null.
            this.ProtocolType = pt;
            this.Uuid = uuid;
            this.Username = username;
        }

        /// <summary>
        /// Gets or sets the Protocol Type.
        /// </summary>
        [JsonProperty(SesProtocolKeywords.PROTOCOL_TYPE, Required = Required.Always)]
        public string ProtocolType
        {
            get { return this.pt; }
            set { this.pt = value; }
        }

        /// <summary>
        /// Gets or sets the Uuid.
        /// </summary>
        [JsonProperty(SesProtocolKeywords.UUID, Required = Required.Always)]
        public string Uuid
        {
            // An empty string still satisfies Required.Always; only null or an absent key is
            // rejected.
            get { return this.uuid; }
            set { this.uuid = value; }
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        [JsonProperty(SesProtocolKeywords.USERNAME, Required = Required.Always)]
        public string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }
    }
}
