/*
 * A hub setting from JSON: name, command, unit and value are required, while min and max may be
 * absent and then stay 0.
 */
using Newtonsoft.Json;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class Setting : ModelBase
    {
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }
        [JsonProperty("cmd", Required = Required.Always)]
        public string Command { get; set; }
        [JsonProperty("unit", Required = Required.Always)]
        public string Unit { get; set; }
        [JsonProperty("min")]
        public double Min { get; set; }
        [JsonProperty("max")]
        public double Max { get; set; }
        /// <summary>
        /// Value is not clamped to Min and Max.
        /// </summary>
        [JsonProperty("val", Required = Required.Always)]
        public double Value { get; set; }
    }
}
