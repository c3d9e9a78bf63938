/*
 * Holds one sensor's identity, data descriptors, registers, modes and commands, and collects its
 * readings per data key. AddValue appends each reading to a per-key list and updates that key's
 * running minimum and maximum at the same time. Once a key has been added, GetValueList, GetMin
 * and GetMax all answer for it. Only ChipId and DataDescriptors are required JSON keys; the other
 * properties map by their own names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class Sensor : ModelBase
    {
        public Sensor() { }
        private string _name;
        private bool _isSelected;
        private string _id;
        private ulong _chipId;
        private string _manufacturer;
        private int _port;
        private string _type;
        /// <summary>
        /// A new sensor counts as active and existing until it is set otherwise.
        /// </summary>
        private bool _isActive = true;
        private bool _isExist = true;
        private List<DataDescriptor> _dataDescriptors = new List<DataDescriptor>();
        private List<Register> _registers = new List<Register>();
        private List<SensorCommand> _sensorCommands = new List<SensorCommand>();
        /// <summary>
        /// Readings per data key in arrival order; _mins and _maxes gain a key at the same time as
        /// this dictionary.
        /// </summary>
        private Dictionary<string, List<double>> sensorValues = new Dictionary<string, List<double>>();
        private List<Mode> _modes = new List<Mode>();
        private Dictionary<string, double> _mins = new Dictionary<string, double>();
        private Dictionary<string, double> _maxes = new Dictionary<string, double>();

        /// <summary>
        /// Modes and SensorCommands expose the internal lists directly, so callers fill them by
        /// adding items.
        /// </summary>
        public List<Mode> Modes
        {
            get { return _modes; }
        }

        public List<SensorCommand> SensorCommands
        {
            get { return _sensorCommands; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        [JsonProperty("chip_id", Required = Required.Always)]
        public ulong ChipId
        {
            get { return _chipId; }
            set { _chipId = value; }
        }
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
            }
        }
        public bool IsExist
        {
            get { return _isExist; }
            set
            {
                _isExist = value;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
            }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [JsonProperty("dds", Required = Required.Always)]
        public List<DataDescriptor> DataDescriptors
        {
            get { return _dataDescriptors; }
            set { _dataDescriptors = value; }
        }
        public List<Register> Registers
        {
            get { return _registers; }
            set { _registers = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Adds value under key and widens that key's range: after AddValue("t", 5), ("t", 3) and
        /// ("t", 8), the list is 5, 3, 8, GetMin("t") is 3 and GetMax("t") is 8.
        /// </summary>
        public void AddValue(string key, double value, long timestamp)
        {
            double min;
            double max;
            List<double> values;
            if (!sensorValues.TryGetValue(key, out values))
            {
                sensorValues.Add(key, values = new List<double>());
            }
            values.Add(value);
            // The first reading for a key sets both its minimum and its maximum.
            if (_mins.TryGetValue(key, out min))
            {
                if (min > value)
                {
                    _mins[key] = value;
                }
            }
            else
            {
                _mins.Add(key, value);
            }
            if (_maxes.TryGetValue(key, out max))
            {
                if (max < value)
                {
                    _maxes[key] = value;
                }
            }
            else
            {
                _maxes.Add(key, value);
            }
        }

        /// <summary>
        /// Uses the dictionary indexer, so a key never passed to AddValue throws
        /// KeyNotFoundException; GetMax behaves the same way.
        /// </summary>
        public double GetMin(string dataId)
        {
            return _mins[dataId];
        }

        public double GetMax(string dataId)
        {
            return _maxes[dataId];
        }
        /// <summary>
        /// Returns null for an unknown key, and otherwise the stored list itself, so a caller's
        /// changes to it show in later reads but do not update the min and max.
        /// </summary>
        public List<double> GetValueList(string key)
        {
            List<double> valueList = null;
            sensorValues.TryGetValue(key, out valueList);
            return valueList;
        }
    }
}
