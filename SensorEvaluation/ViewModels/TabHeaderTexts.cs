/*
 * Holds the editable tab header texts for the sensor data tab and the comparison tab. Each is a
 * lazily created shared instance whose setter raises a property change, so bound headers update.
 */
using EventAggregator;
using SensorEvaluation.Commands;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.ViewModels.MultiChartSettingsViewModels;
using System;

namespace SensorEvaluation.ViewModels
{
    public class SensorDataHeaderText : ViewModelBase
    {
        private static SensorDataHeaderText _instance = null;
        /// <summary>
        /// Created on the first read and then returned on every later read.
        /// </summary>
        public static SensorDataHeaderText GetInstance
        {
            get
            {
                if (_instance == null)
                {
                    lock (LockObject)
                    {
                        _instance = new SensorDataHeaderText();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Default text shown until a new value is assigned. The setter notifies bindings under the
        /// property's name.
        /// </summary>
        private string _tabHeaderText = "Sensor Data   ";
        public string CustomSensorDataHeaderText
        {
            get { return _tabHeaderText; }
            set { _tabHeaderText = value; OnPropertyChanged("CustomSensorDataHeaderText"); }
        }
        public SensorDataHeaderText()
        { }
        private static readonly object LockObject = new object();
    }

    public class MultiChartHeaderText : ViewModelBase
    {
        private static MultiChartHeaderText _instance = null;
        public static MultiChartHeaderText GetInstance
        {
            get
            {
                if (_instance == null)
                {
                    lock (LockObject)
                    {
                        _instance = new MultiChartHeaderText();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Same pattern as SensorDataHeaderText, with its own instance, lock object and default
        /// text.
        /// </summary>
        private string _tabHeaderText = "Comparison Tab";
        public string CustomMultiChartHeaderText
        {
            get { return _tabHeaderText; }
            set { _tabHeaderText = value; OnPropertyChanged("CustomMultiChartHeaderText"); }
        }
        public MultiChartHeaderText()
        { }
        private static readonly object LockObject = new object();
    }
}
