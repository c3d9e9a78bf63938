/*
 * Extends Register with what a register view needs from JSON: a description, the register length
 * and its bit groups, the last two required.
 */
using Newtonsoft.Json;

namespace SensorEvaluation.Models
{
    public class RegisterUiLayer : Register
    {
        [JsonConstructor]
        public RegisterUiLayer()
        {
           
        }

        [JsonProperty("description", Required = Required.AllowNull)]
        public string Description { get; set; }
        [JsonProperty("lenght", Required = Required.Always)]
        public int Lenght { get; set; }
        [JsonProperty("bitGroups", Required = Required.Always)]
        public BitsGroup[] BitGroups { get; set; }
    }
}
