/*
 * Wraps one hub port for the explorer tree, with a SensorViewModel for each sensor on the port. It
 * also builds a DataDescriptorHolder for each data descriptor of the port's first sensor.
 * Selecting the port publishes a SensorDataPortSelected event, and its commands enable or disable
 * every sensor in turn, or ask for the filter settings window for the first sensor. Each holder
 * publishes an AddNewGlobalChartInDock event carrying its descriptor when its command runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SensorEvaluation.Commands;
using SensorEvaluation.Common;
using SensorEvaluation.EventAggregator;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.ViewModels
{
    public class SensorHubPortViewModel : ViewModelBase
    {
        #region Members
        private readonly SensorHubPort _sensorHubPort;
        private ObservableCollection<SensorViewModel> _sensors;
        private ObservableCollection<DataDescriptorHolder> _propertyList;
        private bool _isSelected;
        private bool _isExpanded = true;

        #endregion

        #region Constructors and parser
        public SensorHubPortViewModel(SensorEvaluation.Communications.ApplicationLayer.ISensorHubManager sensorHubManager, 
                                      SensorHubPort port, SensorEvaluation.Models.SensorFilterManager sensorFilterManager, 
                                      Delegate delegateSelectedFilter)
        {
            _sensorHubPort = port;

            // Get all the sensors on this port
            _sensors = new ObservableCollection<SensorViewModel>();
            // Every sensor view model shares the same manager, filter manager and selection
            // delegate.
            port.Sensors.ForEach(s =>
            {
                _sensors.Add(new SensorViewModel(sensorHubManager, s, sensorFilterManager, delegateSelectedFilter));
            });

            // First() throws InvalidOperationException on a port with no sensors, and only the
            // first sensor's descriptors are listed.
            port.Sensors.First().DataDescriptors.ForEach(s =>
            {
                var dataDescriptorHolder = new DataDescriptorHolder()
                {
                    PortName = port.Name,
                    DataDescriptorItem = s
                };

                // Goes through the getter, which creates the collection on first use.
                PropertyList.Add(dataDescriptorHolder);
            });
        }
#endregion

        #region Properties

        public ObservableCollection<SensorViewModel> Sensors
        {
            get => _sensors;
            set
            {
                _sensors = value;
                OnPropertyChanged("Sensors");
            }
        }

        public ObservableCollection<DataDescriptorHolder> PropertyList
        {
            // Created lazily on first read, so the getter never returns null.
            get => _propertyList ?? (_propertyList = new ObservableCollection<DataDescriptorHolder>());
            set
            {
                _propertyList = value;
                OnPropertyChanged("PropertyList");
            }
        }

        public string Name => _sensorHubPort.Name;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                // The port number is read from the first sensor; unlike IsExpanded, no
                // PropertyChanged is raised and repeated values publish again.
                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorDataPortSelected()
                {
                    PortNumber = _sensorHubPort.Sensors.First().Port,
                    PortName = Name,
                    IsSelected = value
                });
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if(value != _isExpanded)
                {
                    _isExpanded = value;
                    System.Console.WriteLine("._isExpanded = " + _isExpanded.ToString());
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        #endregion

        #region ICommand 

        // Enable or disable all sensors on this port
        public ICommand EnableAllSensor => new DelegateCommand(() => EnableDisableSensors(true));
        public ICommand DisableAllSensor => new DelegateCommand(() => EnableDisableSensors(false));

        /// <summary>
        /// async void: sensors are awaited one at a time, their results are ignored and nothing is
        /// retried.
        /// </summary>
        private async void EnableDisableSensors(bool enable)
        {
            if (enable)
            {
                foreach (SensorViewModel item in Sensors)
                {
                    await item.EnableSensorAsync();
                }
            }
            else
            {
                foreach (SensorViewModel item in Sensors)
                {
                    await item.DisableSensorAsync();
                }
            }
        }

        public ICommand AddSensorFilterCmd => new DelegateCommand(OnAddSensorFilter, CanAddSensorFilter);

        private bool CanAddSensorFilter()
        {
            // With no sensors the command is disabled; OnAddSensorFilter repeats the same check.
            return (Sensors.Count >= 1);
        }

        private void OnAddSensorFilter()
        {
            if (Sensors.Count < 1)
                return;

            // Broadcast the event for adding sensor filter.
            SensorEvaluation.EventAggregator.EventAggregator.Instance.PublishEvent(new ShowFilterSettingsWnd()
            {
                PortNumber = Sensors[0].SensorItem.Port,
                SensorId = Sensors[0].SensorItem.Id,
            });
        }

        #endregion ICommand

        #region DataDescriptorHolder

        public class DataDescriptorHolder
        {
           
            /// <summary>
            /// The private getter means only this holder reads it; DescriptorName throws if it was
            /// never set.
            /// </summary>
            public DataDescriptor DataDescriptorItem { private get; set; }
            public string PortName { get; set; }
            public string DescriptorName => DataDescriptorItem.Name;

            private bool CanExecute()
            {
                return true;
            }

            /// <summary>
            /// CanExecute always returns true, so this command is always enabled.
            /// </summary>
            public ICommand ChangeOrAddGraph => new DelegateCommand(ChangeOrAddGraphFunciton, CanExecute);

            private void ChangeOrAddGraphFunciton()
            {
                // On Selection of a data descriptor, we want to update the current graph (if the graph already exists) OR to create a new graph with
                // that data descriptor.

                EventAggregator.EventAggregator.Instance.PublishEvent(new EventAggregator.AddNewGlobalChartInDock()
                {
                    DataDescriptor = DataDescriptorItem
                });
            }
        }
        #endregion DataDescriptorHolder
    }
}
