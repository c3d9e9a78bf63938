/*
 * Presents one sensor in a tree. Selecting it publishes SensorDataPortSelected with its port, name
 * and id. Its commands start or stop the sensor through the hub manager and store the outcome in
 * IsActive. Filters mirrors the filters that SensorFilterManager keeps for this sensor: it is
 * built on first read, dropped on every SensorHubInfoEvent, and updated in place when an
 * AddedSensorFilterEvent for this port and id arrives. Enable and disable requests from the event
 * aggregator are handled only for this sensor's id and only while the hub is connected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using EventAggregator;
using SensorEvaluation.Commands;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// The constructor subscribes each instance to the aggregator, so every instance receives each
    /// event and checks the sensor id or port itself.
    /// </summary>
    public class SensorViewModel : ViewModelBase, 
        ISubscriber<SensorEnable>,
        ISubscriber<SensorDisable>,
        ISubscriber<SensorHubInfoEvent>,
		ISubscriber<AddedSensorFilterEvent>
    {
        private readonly ISensorHubManager _sensorHubManager;
        private Sensor _sensor;
        private ObservableCollection<SensorFilterViewModel> _filterModels;
        private readonly SensorFilterManager _sensorFilterManager;
        /// <summary>
        /// Passed unchanged to every SensorFilterViewModel that this class creates.
        /// </summary>
        private readonly Delegate _delegateSelectedFilter;

        public SensorViewModel(ISensorHubManager sensorHubManager, Sensor sensor,
                               SensorFilterManager sensorFilterManager, Delegate delegateSelectedFilter)
        {
            _sensorHubManager = sensorHubManager;
            _sensorFilterManager = sensorFilterManager;
            _delegateSelectedFilter = delegateSelectedFilter;
            SensorItem = sensor;
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }

        public string Name => SensorItem.Name;

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Publishes on every assignment, even when the value is unchanged, and raises no
                // PropertyChanged itself. DeleteSensorFilter raises it after setting the value.
                _isSelected = value;
                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorDataPortSelected() {
                    PortNumber = SensorItem.Port, PortName = Name, SensorId = SensorItem.Id,
                    IsSelected = value
                });
            }
        }

        public bool IsExpanded { get; set; }

        public Sensor SensorItem
        {
            get => _sensor;
            private set
            {
                _sensor = value;
                // ActiveColor depends on both the sensor and the active flag, so both setters
                // raise its notification.
                OnPropertyChanged(nameof(ActiveColor));
            }
        }

        private bool _isActive = true;
        public bool IsActive
        {
            get => _isActive;
            private set
            {
                _isActive = value;
                OnPropertyChanged(nameof(ActiveColor));
            }
        }


        public string ActiveColor => IsActive ? "Green" : "Red";

        /// <summary>
        /// Each read of these properties builds a new command object.
        /// </summary>
        public ICommand DisableSensor => new DelegateCommand(async () => await DisableSensorAsync());

        public ICommand EnableSensor => new DelegateCommand(async () => await EnableSensorAsync());

        public ICommand AddFilterCmd => new DelegateCommand(OnShowFilterSettingsWnd);

        public async Task<bool> EnableSensorAsync()
        {
            var result = await _sensorHubManager.StartSensor(SensorItem.Id);
            // IsActive becomes the start result, and the published IsSuccess carries the same
            // flag.
            IsActive = result;
            EventAggregator.EventAggregator.Instance.PublishEvent(
                new SensorEnableDisableSuccessful {SensorId = SensorItem.Id, IsSuccess = IsActive});
            return result;
        }

        private void OnShowFilterSettingsWnd()
        {
            EventAggregator.EventAggregator.Instance.PublishEvent(
                new ShowFilterSettingsWnd { PortNumber = SensorItem.Port, SensorId = SensorItem.Id });
        }

        public async Task<bool> DisableSensorAsync()
        {
            var result = await _sensorHubManager.StopSensor(SensorItem.Id);
            // A successful stop leaves the sensor inactive and a failed stop leaves it active.
            // IsSuccess carries this new active state, so a successful stop publishes false.
            IsActive = !result;
            EventAggregator.EventAggregator.Instance.PublishEvent(
                new SensorEnableDisableSuccessful { SensorId = SensorItem.Id, IsSuccess = IsActive });
            return result;
        }


	#region Event Handling

        public async void OnEventHandler(SensorEnable e)
        {
            // Only the instance with the matching sensor id acts, and only while the hub is
            // connected.
            if (e.SensorId == SensorItem.Id && _sensorHubManager.IsConnected)
            {
                await EnableSensorAsync();
            }
        }

        public async void OnEventHandler(SensorDisable e)
        {
            if (e.SensorId == SensorItem.Id && _sensorHubManager.IsConnected)
            {
                await DisableSensorAsync();
            }
        }

        public void OnEventHandler(AddedSensorFilterEvent e)
        {
            if (_sensor.Port != e.PortNumber || _sensor.Id != e.SensorId)
                return; 

            var currentFilters = _sensorFilterManager.GetFilters(_sensor);
            // Nothing is updated before Filters has been read once. After that, the getter builds
            // the full list itself.
            if (currentFilters is null || currentFilters.Count == 0 || _filterModels is null)
                return;


            // create the view model for the new filters created by the sensorFilterManager
            var lastParsedFilterViewModel = default(SensorFilterViewModel);
            var addedNewFilters = false;
            // Walks the manager's list by index. Where the view model at the same index wraps a
            // different filter, a new view model is inserted there; filters past the end are
            // appended. Example: filters [A,B,C] with view models [A,C] inserts B at index 1, then
            // C matches, giving [A,B,C].
            for (var i = 0; i < currentFilters.Count; i++)
            {
                if (i < _filterModels.Count)
                {
                    if (!currentFilters[i].Equals(_filterModels[i].SensorFilter))
                    {
                        _filterModels.Insert(i, lastParsedFilterViewModel = new SensorFilterViewModel(currentFilters[i], this, _delegateSelectedFilter));
                        addedNewFilters = true;
                    }

                    continue;
                }
                lastParsedFilterViewModel = AddFilter(currentFilters[i]);
                addedNewFilters = true;
            }

            // The last created filter becomes selected, the sensor node is expanded, and the port
            // is announced as selected.
            if (addedNewFilters && !(lastParsedFilterViewModel is null))
            {
                IsExpanded = true;
                lastParsedFilterViewModel.IsSelected = true;
                OnPropertyChanged(nameof(Filters));
                OnPropertyChanged(nameof(IsExpanded));
                // perform update but don't reset sensor hub
                lastParsedFilterViewModel.OnPropertyChanged(nameof(lastParsedFilterViewModel.IsSelected));

                EventAggregator.EventAggregator.Instance.PublishEvent(new SensorDataPortSelected
                {
                    PortNumber = SensorItem.Port,
                    PortName = Name,
                    SensorId = SensorItem.Id,
                    IsSelected = true
                });
            }


        }
	#endregion

	#region Event Handling

        public void OnEventHandler(SensorHubInfoEvent e)
        {
            // Dropping the cache makes the next read of Filters rebuild it from the filter
            // manager.
            _filterModels = null;
            OnPropertyChanged(nameof(Filters));
        }

	#endregion

        private SensorFilterViewModel AddFilter(SensorFilterManager.FilterItem f) {
	          var vm = new SensorFilterViewModel(f, this, _delegateSelectedFilter);
            _filterModels.Add(vm);
	          return vm;
        }

        /// <summary>
        /// Built on first read from SensorFilterManager.GetFilters. A null result leaves an empty
        /// collection.
        /// </summary>
        public ObservableCollection<SensorFilterViewModel> Filters
        {
            get
            {
                if (_filterModels == null)
                {
                    _filterModels = new ObservableCollection<SensorFilterViewModel>();
                    var currentFilters = _sensorFilterManager.GetFilters(_sensor);
                    if (currentFilters != null)
                    {
                        foreach (var f in currentFilters)
                        {
                            AddFilter(f);
                        }
                    }
                }

                return _filterModels;
            }
            set => _filterModels = value;
        }


        /// <summary>
        /// Removes the filter from both the manager's list and Filters, each at its own index.
        /// Returns false when the argument is null, the manager has no list, or either list lacks
        /// the filter.
        /// </summary>
        public bool DeleteSensorFilter(SensorFilterViewModel sensorFilter)
        {
            if (sensorFilter is null)
            {
                return false;
            }

            var sensorFilters = _sensorFilterManager.GetFilters(_sensor);
            if (sensorFilters is null)
            {
                return false;
            }

            var viewModelIndex = sensorFilters.IndexOf(sensorFilter.SensorFilter);
            var modelIndex = _filterModels.IndexOf(sensorFilter);
            if ((-1 == viewModelIndex) || (-1 == modelIndex))
            {
                return false;
            }

            sensorFilters.RemoveAt(viewModelIndex);
            _filterModels.RemoveAt(modelIndex);

            // reset selection
            if (sensorFilter.IsSelected == true)
            {
                // When the deleted filter was selected, the filter that moved into its slot is
                // selected next, or else the new last one. Example: with [F0,F1,F2], deleting a
                // selected F1 selects F2, and deleting a selected F2 selects F1. With no filter
                // left, the sensor itself becomes selected.
                SensorFilterViewModel newSelectionFilter = null;
                if (modelIndex < _filterModels.Count)
                {
                    newSelectionFilter = _filterModels[modelIndex];
                }
                else if (0 < _filterModels.Count)
                {
                    newSelectionFilter = _filterModels.Last();
                }

                // at least one filter has to be selected
                if (newSelectionFilter is null)
                {
                    IsSelected = true;
                    OnPropertyChanged(nameof(IsSelected));
                }
                else
                {
                    newSelectionFilter.IsSelected = true;
                    // update without reset
                    newSelectionFilter.OnPropertyChanged(nameof(IsSelected));
                }
             }
            OnPropertyChanged(nameof(Filters));
            return true;
        }
    }
}
