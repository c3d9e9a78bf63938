/*
 * Holds a register's name, address and value for JSON, with constructors for an empty, a random or
 * a copied register.
 */
using System;
using Newtonsoft.Json;

namespace SensorEvaluation.Models
{
    public class Register
    {
        private static readonly Random RandomValues = new Random();
        public Register()
        {
            Name = "";
            Address = -1;
            Value = 0;
        }
        /// <summary>
        /// For an address of 0 or above, Value gets a random number from 0 to 253 and Name follows
        /// it, e.g. "Random42"; a negative address leaves Name null and Address and Value at 0.
        /// </summary>
        public Register(int address)
        {
            if (address >= 0)
            {
                Value = RandomValues.Next(0, 254);
                Name = "Random" + Value;
                Address = address;
            }
        }
        public Register(Register register)
        {
            Name = register.Name;
            Address = register.Address;
            Value = register.Value;
        }
        [JsonProperty("name", Required = Required.AllowNull)]
        public string Name { get; set; }
        [JsonProperty("addr", Required = Required.Always)]
        public int Address { get; set; }
        [JsonProperty("value", Required = Required.Default)]
        public int Value { get; set; }
    }
}
