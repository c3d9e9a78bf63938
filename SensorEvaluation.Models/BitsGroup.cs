/*
 * Describes one field inside a register, given in JSON as a bit spec such as "7:4" or "3",
 * together with a writeable flag and a tooltip. Start and Lenght parse that spec on first read and
 * cache the result. Start also needs RegisterLenght, which JSON does not fill, so RegisterLenght
 * must be set before Start is first read.
 */
using System.Linq;
using Newtonsoft.Json;

namespace SensorEvaluation.Models
{
    public class BitsGroup
    {
        /// <summary>
        /// -1 marks a value not yet computed; a failed parse leaves it at -1, so the next read
        /// parses again.
        /// </summary>
        private int _start = -1;
        private int _lenght = -1;
        [JsonProperty("bits", Required = Required.Always)]
        public string Bits { get; set; }
        [JsonProperty("writeable", Required = Required.Always)]
        public bool Writeable { get; set; }
        [JsonProperty("tooltip", Required = Required.Always)]
        public string Tooltip { get; set; }
        public int RegisterLenght { get; set; }

        public int Start
        {
            get
            {
                int start;
                if (_start < 0 && int.TryParse(Bits.Split(':').First(), out start))
                {
                    // Turns the high bit index into an offset from the top of the register: with
                    // RegisterLenght 8 and Bits "7:4", start is 8 - 7 - 1 = 0.
                    _start = RegisterLenght - start - 1;
                }
                return _start;
            }
        }
        public int Lenght
        {
            get
            {
                if (_lenght < 0)
                {
                    var parts = Bits.Split(':').ToList();
                    if (parts.Count == 1)
                        _lenght = 1;
                    else
                    {
                        int highBit = 0;
                        int lowBit = 0;
                        if (parts.Count == 2
                            && int.TryParse(Bits.Split(':').First(), out highBit)
                            && int.TryParse(Bits.Split(':').Skip(1).First(), out lowBit))
                        {
                            // Bits "7:4" gives 7 - 4 + 1 = 4, while a single index such as "3"
                            // takes the branch above and gives 1.
                            _lenght = (highBit - lowBit) + 1;
                        }
                    }
                }
                return _lenght;
            }

        }
        public override string ToString()
        {
            return $"{Bits};{Writeable};{Tooltip}";
        }
    }
}
