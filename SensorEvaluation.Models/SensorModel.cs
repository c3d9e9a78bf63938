/*
 * Describes a selectable sensor mode: the command that sets it, its allowed values, related names
 * and the current value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SensorEvaluation.Models
{
    public class Mode
    {
        /// <summary>
        /// Copies possibleValues into a new list, so later changes to the caller's list leave
        /// PossibleValues unchanged; a null possibleValues throws from AddRange. Relates and Unit
        /// are not set here and stay null.
        /// </summary>
        public Mode(string name, string command, List<string> possibleValues, string currentValue)
        {
            Name = name;
            Command = command;
            PossibleValues = new List<string>();
            PossibleValues.AddRange(possibleValues);
            CurrentValue = currentValue;
        }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }
        [JsonProperty("cmd", Required = Required.Always)]
        public string Command { get; set; }
        [JsonProperty("unit", Required = Required.Default)]
        public string Unit { get; set; }
        [JsonProperty("val", Required = Required.Always)]
        public List<string> PossibleValues { get; set; }
        [JsonProperty("relates", Required = Required.Always)]
        public List<string> Relates { get; set; }
        [JsonProperty("cur_val", Required = Required.Default)]
        public string CurrentValue { get; set; }
    }
}
