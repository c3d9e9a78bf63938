/*
 * One numbered hub port that owns the sensors plugged into it, and SensorHub searches its Sensors
 * list. A new port starts active and unselected with an empty sensor list.
 */
using System.Collections.Generic;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class SensorHubPort : ModelBase
    {
        public SensorHubPort(string name, int portNumber)
        {
            _name = name;
            _portNumber = portNumber;
            _isActive = true;
            _isSelected = false;
        }

        private string _name;
        private int _portNumber;
        private bool _isSelected;
        private List<Sensor> _sensors = new List<Sensor>();
        private bool _isActive = true;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int PortNumber
        {
            get { return _portNumber; }
            set { _portNumber = value; }
        }

        public List<Sensor> Sensors
        {
            get { return _sensors; }
            // Replacing the list swaps the whole set of sensors that SensorHub sees on this port;
            // the old list is no longer consulted.
            set { _sensors = value; }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; }
        }
    }
}
