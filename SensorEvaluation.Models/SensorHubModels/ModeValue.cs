/*
 * JSON message naming a sensor id, a mode command and a new value, all three required; they match
 * ChangeSensorModeValue's parameters.
 */
using Newtonsoft.Json;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class ModeValue
    {
        [JsonProperty("sid", Required = Required.Always)]
        public string SensorId { get; set; }
        [JsonProperty("md", Required = Required.Always)]
        public string Command { get; set; }
        [JsonProperty("val", Required = Required.Always)]
        public string Value { get; set; }
    }
}
