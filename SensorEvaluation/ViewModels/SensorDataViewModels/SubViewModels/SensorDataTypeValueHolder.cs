namespace SensorEvaluation.ViewModels.SensorDataViewModels.SubViewModels
{
    /// <summary>
    /// One line of a sensor card: a data type with its live value and rate, or a fixed property (type, chip id).
    /// </summary>
    public class SensorDataTypeValueHolder : ViewModelBase
    {
        /// <summary>
        /// Only these two values notify the view. SensorData and SensorDataFrequency below do not
        /// notify, so setting them alone does not refresh the card.
        /// </summary>
        private string _sensorPropertyValue;
        private string _sensorPropertyFrequency;

        public string SensorPropertyName { get; set; }

        /// <summary>
        /// The data descriptor id the received data carries.
        /// </summary>
        public string SensorPropertyType { get; set; }

        public string SensorPropertyUnit { get; set; }

        public string SensorPropertyValue
        {
            get => _sensorPropertyValue;
            set
            {
                _sensorPropertyValue = value;
                OnPropertyChanged(nameof(SensorPropertyValue));
            }
        }

        public string SensorPropertyFrequency
        {
            get => _sensorPropertyFrequency;
            set
            {
                _sensorPropertyFrequency = value;
                OnPropertyChanged(nameof(SensorPropertyFrequency));
            }
        }

        /// <summary>
        /// Last received value, shown by the update timer.
        /// </summary>
        public double SensorData { get; set; }

        /// <summary>
        /// Last measured data rate in Hz, shown by the update timer.
        /// </summary>
        public double SensorDataFrequency { get; set; }

        /// <summary>
        /// Written as a plain property, so the view is never told when it changes.
        /// </summary>
        public long LastDataTimeStamp { get; set; }
    }
}
