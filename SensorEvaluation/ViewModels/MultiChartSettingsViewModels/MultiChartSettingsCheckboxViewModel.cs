using EventAggregator;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.ViewModels.MultiChartSettingsViewModels
{
    /// <summary>
    /// The check box of one data type of one sensor in the multi-chart settings: ticking it puts the sensor's
    /// data of that type into the comparison chart, unticking takes it out.
    /// </summary>
    public class MultiChartSettingsCheckboxViewModel : ViewModelBase
    {
        private readonly Sensor _sensor;
        private readonly DataDescriptor _dataDescriptor;
        private bool _isSelected;

        public MultiChartSettingsCheckboxViewModel(Sensor sensor, DataDescriptor dataDescriptor)
        {
            _sensor = sensor;
            _dataDescriptor = dataDescriptor;
        }

        /// <summary>
        /// The column header of this data type, told when a box of its column changes.
        /// </summary>
        public DataDescriptorUi ParentHeaderDescriptorUi { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // Published on every assignment, even an unchanged value; the chart ignores a
                // repeated add or removal of the same sensor and data type.
                EventAggregator.EventAggregator.Instance.PublishEvent(new ToggleSensorPresenceInMultiChart
                {
                    Add = value,
                    Sensor = _sensor,
                    DataDescriptor = _dataDescriptor
                });
                // Told after the publish, so the header's all-checked state counts this box;
                // skipped while no header is assigned.
                ParentHeaderDescriptorUi?.ReevaluateIsAllChecked();
            }
        }

        public void Toggle(bool newValue)
        {
            IsSelected = newValue;
        }
    }
}
