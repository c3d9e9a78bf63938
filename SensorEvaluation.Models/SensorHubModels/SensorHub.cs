/*
 * Models a hub whose ports each own a list of sensors, plus a list of settings and a flat list of
 * sensor ids read from the required JSON key "Sensors". Lookups walk SensorHubPorts in order and
 * stop at the first sensor whose Id matches, so a duplicate id on two ports resolves to the
 * earlier port.
 */
using SensorEvaluation.Models.SensorHubModels;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class SensorHub : ModelBase
    {
        public SensorHub() { }
        private string _name;
        private List<SensorHubPort> _sensorHubPorts = new List<SensorHubPort>();
        private List<string> _sensorIds = new List<string>();
        private bool _isSelected;
        private string _manufacturer;
        private string _fw;
        private string _protocol;
        private List<Setting> _settings = new List<Setting>();

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<SensorHubPort> SensorHubPorts
        {
            get { return _sensorHubPorts; }
            set { _sensorHubPorts = value; }
        }

        [JsonProperty("Sensors", Required = Required.Always)]
        public List<string> SensorIds
        {
            get { return _sensorIds; }
            set { _sensorIds = value; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }

            set
            {
                _isSelected = value;
            }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }

        public string Fw
        {
            get { return _fw; }
            set { _fw = value; }
        }
        public string Protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }

        /// <summary>
        /// Each port is scanned twice, once by Exists and once by Find, and the first match is
        /// returned; null when no port has the id.
        /// </summary>
        public Sensor GetSensor(string id)
        {
            foreach (var port in SensorHubPorts)
            {
                if(port.Sensors.Exists(s => s.Id == id))
                {
                    return port.Sensors.Find(s => s.Id == id);
                }
            }
            return null;
        }

        /// <summary>
        /// Lazy iterator: ports and sensors are read while the caller enumerates, and changing
        /// those lists during enumeration makes List's enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerable<Sensor> GetAllSensors()
        {
            foreach (var port in SensorHubPorts)
            {
                foreach (var sensor in port.Sensors)
                {
                    yield return sensor;
                }
            }
        }

        /// <summary>
        /// Sets CurrentValue on the first sensor with this id that has a mode whose Command equals
        /// mode. If the id is found on a port whose sensor lacks that mode, the search goes on to
        /// later ports. The value is not checked against PossibleValues. E.g. ("s1", "odr", "50")
        /// returns true once s1's "odr" mode holds "50", and returns false if no port has such a
        /// sensor and mode.
        /// </summary>
        public bool ChangeSensorModeValue(string sensorId, string mode, string value)
        {
            for (int j = 0; j < SensorHubPorts.Count; j++)
            {
                int i = SensorHubPorts[j].Sensors.FindIndex(s => s.Id == sensorId);
                if (i != -1)
                {
                    int k = SensorHubPorts[j].Sensors[i].Modes.FindIndex(s => s.Command == mode);
                    if (k != -1)
                    {
                        SensorHubPorts[j].Sensors[i].Modes[k].CurrentValue = value;
                        return true;
                    }
                }
            }
            return false;
        }

        public List<Setting> Settings
        {
            get
            {
                return _settings;
            }

            set
            {
                _settings = value;
            }
        }
    }
}
