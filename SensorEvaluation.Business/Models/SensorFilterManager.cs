using System;
using System.Collections.Generic;
using System.Linq;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Filters;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.Models
{
    /// <summary>
    /// Keeps the filters added to the sensors of the connected sensor hub.
    /// </summary>
    public class SensorFilterManager
    {
        /// <summary>
        /// A filter added to a sensor: one filter instance per data descriptor of the sensor.
        /// </summary>
        public class FilterItem
        {
            public FilterItem(string name, Type filterType)
            {
                this.Name = name;
                this.FilterType = filterType;
            }

            public string Name { get; set; }

            public Type FilterType { get; }

            public Dictionary<string, PluginFilterAdaptor> DescriptionId2Filter { get; } =
                new Dictionary<string, PluginFilterAdaptor>();
        }

        /// <summary>
        /// A sensor of the hub and its filters.
        /// </summary>
        public class SensorItem
        {
            private readonly Sensor _sensor;

            public SensorItem(Sensor sensor)
            {
                this._sensor = sensor;
            }

            public int PortNumber => this._sensor.Port;

            public string SensorId => this._sensor.Id;

            internal List<FilterItem> Filters { get; } = new List<FilterItem>();

            public bool HasFilter(Type filterType)
            {
                return null != this.FindFilter(filterType);
            }

            public FilterItem FindFilter(Type filterType)
            {
                return this.Filters.FirstOrDefault(f => f.FilterType == filterType);
            }

            /// <summary>
            /// Adds a filter made from the template: a new instance with the template's parameters for each data descriptor.
            /// </summary>
            /// <returns>data descriptor id to its filter</returns>
            public Dictionary<string, PluginFilterAdaptor> AddNewFilter(PluginFilterAdaptor template)
            {
                var item = new FilterItem(template.FilterName, template.GetFilterType());
                foreach (var dd in this._sensor.DataDescriptors)
                {
                    item.DescriptionId2Filter[dd.Id] = template.createNewInstance();
                }
                this.Filters.Add(item);
                return item.DescriptionId2Filter;
            }
        }

        private List<SensorItem> _sensors = new List<SensorItem>();

        /// <summary>
        /// Takes the sensors of a newly connected hub, without filters.
        /// </summary>
        public void SetSensorHubManager(ISensorHubManager sensorHubManager)
        {
            this._sensors = sensorHubManager.SensorHub.GetAllSensors().Select(s => new SensorItem(s)).ToList();
        }

        /// <summary>
        /// Forgets the sensors and their filters.
        /// </summary>
        public void Reset()
        {
            this._sensors = new List<SensorItem>();
        }

        public List<SensorItem> AvailableSensors()
        {
            return this._sensors;
        }

        public SensorItem FindSensor(int port, string sensorId)
        {
            return this._sensors.FirstOrDefault(s => s.PortNumber == port && s.SensorId == sensorId);
        }

        /// <summary>
        /// The filters of a sensor (the list itself: removing from it removes the filter), null for an unknown sensor.
        /// </summary>
        public List<FilterItem> GetFilters(Sensor sensor)
        {
            return this.FindSensor(sensor.Port, sensor.Id)?.Filters;
        }
    }
}
