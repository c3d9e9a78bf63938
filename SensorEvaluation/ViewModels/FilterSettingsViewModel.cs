/*
 * Backs the filter settings view, where the user picks a plugin filter and a connected sensor,
 * edits the filter's parameters and adds the filter to that sensor. The target port and sensor Id
 * come from SensorDataPortSelected events or from SelectSensor. The SelectedSensor and
 * SelectedFilter getters resolve a missing selection lazily and raise the dependent notifications
 * themselves. RefreshParamList rebuilds the parameter list whenever the filter or sensor changes.
 * It shows the plugin's own parameters or, when the sensor already has that filter type, adaptors
 * that write to every instance of it. Adding a filter publishes AddedSensorFilterEvent so other
 * views can attach the new filters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using EventAggregator;
using SensorEvaluation.Common;
using SensorEvaluation.Commands;
using SensorEvaluation.Filters;
using SensorEvaluation.Models;
using SensorEvaluation.ViewModels.FilterParam;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// This class has all data for FilterSettingsControl view's binding.
    /// </summary>
    public class FilterSettingsViewModel : ViewModelBase, ISubscriber<SensorDataPortSelected>
    {
        private readonly PluginManager _pluginManager;
        private readonly SensorFilterManager _sensorFilterManager;
        private readonly ObservableCollection<FilterParamViewModel> _filterParamList =
            new ObservableCollection<FilterParamViewModel>();

        /// <summary>
        /// Stays -1 until a port is chosen; together with _selectedSensorId it forms the key
        /// FindSensor uses to resolve SelectedSensor.
        /// </summary>
        private int _selectedPort = -1;
        private PluginManager.FilterItem _selectedFilter;
        /// <summary>
        /// Null means not yet resolved; the SelectedSensor getter looks it up again on its next
        /// read.
        /// </summary>
        private SensorFilterManager.SensorItem _selectedSensor;
        private string _selectedSensorId;

        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="pluginManager">PluginManager</param>
        /// <param name="sensorFilterManager">SensorFilterManager</param>
        public FilterSettingsViewModel(PluginManager pluginManager, SensorFilterManager sensorFilterManager)
        {
            _pluginManager = pluginManager;
            _sensorFilterManager = sensorFilterManager;
            // await for selecting active serial port and connected sensor
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }

        #region IEnable
        /// <summary>
        /// Label for filter's enabled parameters
        /// </summary>
        public string FilterParamTitle
        {
            get
            {
                // Returns "No parameters" both when no filter is selected and when the selected
                // filter has no parameters, so the label matches an empty list.
                if ( null == _selectedFilter?.Filter
                  || 0 == _filterParamList.Count )
                {
                    return "No parameters";
                }
                return "Parameters of " + _selectedFilter.Filter.FilterName + ":";
            }
        }

        /// <summary>
        /// Enable and disable the Sensor combobox
        /// </summary>
        public bool IsAvailableSensorsEnabled => null != _sensorFilterManager
            && 0 < _sensorFilterManager.AvailableSensors().Count;

        /// <summary>
        /// Enable and disable the submit button
        /// </summary>
        public bool IsSubmitButtonEnabled
        {
            get
            {
                // Enabled only when a filter and a sensor are both chosen and the sensor has no
                // filter of that type yet, so this button adds each filter type to a sensor at
                // most once.
                var enabled = false;
                if ( null != _selectedFilter
                  && null != _selectedSensor )
                {
                    enabled = !_selectedSensor.HasFilter(_selectedFilter.Filter.GetFilterType());
                }
                return enabled;
            }
        }

        /// <summary>
        /// Enable or disable the filter's params
        /// </summary>
        public bool IsFiltersEnabled => 0 < _pluginManager.AvailableFilters.Count;

        /// <summary>
        /// Enable or disable filter params
        /// </summary>
        public bool IsFilterParamEnabled => _selectedFilter != null;
        #endregion

        #region Command
        /// <summary>
        /// Add selected filter to sensor data port
        /// </summary>
        public ICommand AddFilterCmd => new DelegateCommand(OnAddFilter);

        /// <summary>
        /// Call back function for AddFilterCmd
        /// </summary>
        private void OnAddFilter()
        {
            // A missing filter is logged and ignored; the SelectedFilter getter normally fills it
            // with the first available filter when first read.
            if (null == _selectedFilter)
            {
                Logger.err("Failed to add null filter. Filter selection is empty.");
                return;
            }

            // AddNewFilter returns the filters it created, and these are published together with
            // the port and sensor Id.
            var addedFilters = _selectedSensor.AddNewFilter(_selectedFilter.Filter);
            // notify the sensor data viewer to update the FilterManager
            EventAggregator.EventAggregator.Instance.PublishEvent(new AddedSensorFilterEvent
            {
                PortNumber = _selectedSensor.PortNumber,
                SensorId = _selectedSensor.SensorId,
                PluginFilterAdaptors = addedFilters
            });
            // The sensor now has this filter type, so the button re-reads as disabled.
            OnPropertyChanged("IsSubmitButtonEnabled");
        }
        #endregion

        #region Binding Property
        /// <summary>
        /// Selected filter
        /// </summary>
        public PluginManager.FilterItem SelectedFilter
        {
            get
            {
                // On the first read with nothing selected, picks the first available filter and
                // raises its dependent notifications from within the getter.
                if (null == _selectedFilter
                 && 0 < _pluginManager.AvailableFilters.Count )
                {
                    _selectedFilter = _pluginManager.AvailableFilters[0];
                    RefreshParamList();
                    OnPropertyChanged("FilterParamTitle");
                    OnPropertyChanged("IsFilterParamEnabled");
                    OnPropertyChanged("IsSubmitButtonEnabled");
                    OnPropertyChanged("FilterParamList");
                }
                return _selectedFilter;
            }
            set
            {
                _selectedFilter = value;
                RefreshParamList();
                OnPropertyChanged("FilterParamTitle");
                OnPropertyChanged("IsFilterParamEnabled");
                OnPropertyChanged("IsSubmitButtonEnabled");
                OnPropertyChanged("FilterParamList");
            }
        }

        /// <summary>
        /// Collection of available filters
        /// </summary>
        public ICollection<PluginManager.FilterItem> AvailableFilters
        {
            get
            {
                // Each binding read first calls Check on the plugin manager, so the list is
                // returned after that call rather than held here.
                _pluginManager.Check();
                return _pluginManager.AvailableFilters;
            }
        }

        /// <summary>
        /// Selected sensor
        /// </summary>
        public SensorFilterManager.SensorItem SelectedSensor
        {
            get
            {
                // With no sensors available the selection is cleared. Otherwise a cleared
                // selection is looked up from the stored port and sensor Id. If FindSensor finds
                // nothing, the field stays null and the lookup repeats on the next read.
                if ( null != _sensorFilterManager
                  && 0 == _sensorFilterManager.AvailableSensors().Count )
                {
                    _selectedSensor = null;
                    RefreshParamList();
                    OnPropertyChanged("FilterParamList");
                    OnPropertyChanged("IsSubmitButtonEnabled");
                }
                else if ( null != _sensorFilterManager
                     && null == _selectedSensor )
                {
                    _selectedSensor = _sensorFilterManager.FindSensor(_selectedPort, _selectedSensorId);
                    RefreshParamList();
                    OnPropertyChanged("FilterParamList");
                    OnPropertyChanged("IsSubmitButtonEnabled");
                }
                return _selectedSensor;
            }
            set
            {
                _selectedSensor = value;
                RefreshParamList();
                OnPropertyChanged("FilterParamList");
                OnPropertyChanged("IsSubmitButtonEnabled");
            }
        }

        /// <summary>
        /// Refresh only when the serial port button list changes
        /// </summary>
        public ICollection<SensorFilterManager.SensorItem> AvailableSensors => _sensorFilterManager.AvailableSensors();

        /// <summary>
        /// Binding filter parameter list
        /// </summary>
        public IEnumerable<FilterParamViewModel> FilterParamList => _filterParamList;

        /// <summary>
        /// Activate filter settings tab from button.
        /// </summary>
        public void SelectSensor(int portNumber, string sensorId, Type filterType)
        {
            // Stores the port and Id and resolves the sensor at once. When filterType is given and
            // differs from the current filter, the first available filter of that type becomes
            // selected; if none matches, the current filter stays.
            _selectedPort = portNumber;
            _selectedSensorId = sensorId;
            _selectedSensor = _sensorFilterManager.FindSensor(_selectedPort, _selectedSensorId);
            if ( null != filterType )
            {
                if ( null == _selectedFilter?.Filter
                  || filterType != _selectedFilter.Filter.GetFilterType() )
                {
                    foreach ( var filter in _pluginManager.AvailableFilters )
                    {
                        if ( filterType == filter.Filter.GetFilterType() )
                        {
                            _selectedFilter = filter;
                            RefreshParamList();
                            OnPropertyChanged("SelectedFilter");
                            OnPropertyChanged("FilterParamTitle");
                            OnPropertyChanged("IsFilterParamEnabled");
                            OnPropertyChanged("FilterParamList");
                            break;
                        }
                    }
                }
            }
            RefreshParamList(); // the parameters shown are the new sensor's
            OnPropertyChanged("SelectedSensor");
            OnPropertyChanged("FilterParamList");
            OnPropertyChanged("IsSubmitButtonEnabled");
        }

        /// <summary>
        /// Response data port selection
        /// </summary>
        /// <param name="e">SensorDataPortSelected</param>
        public void OnEventHandler(SensorDataPortSelected e)
        {
            // Deselection events are ignored, so the last selected port stays the target.
            if (!e.IsSelected)
            {
                return;
            }
            _selectedPort = e.PortNumber;
            _selectedSensorId = e.SensorId;
            // The sensor is cleared rather than looked up here; raising SelectedSensor lets the
            // getter resolve it from the new port and Id on its next read.
            _selectedSensor = null;
            OnPropertyChanged("SelectedSensor");
            OnPropertyChanged("IsSubmitButtonEnabled");
            RefreshParamList();
            OnPropertyChanged("FilterParamList");
        }
        #endregion

        #region Helper
        /// <summary>
        /// Create and add a filter parameter view model to list
        /// </summary>
        /// <param name="p">the filter parameter</param>
        private void AddFilterParamToList(IFilterParam p)
        {
            // Parameters with a non-empty AllowedValues list get a list view model; all others get
            // a min/max view model.
            _filterParamList.Add(p.AllowedValues() != null && p.AllowedValues().Length > 0
                            ? (FilterParamViewModel)new FilterParamListViewModel(p)
                            : new FilterParamMinMaxViewModel(p));
        }

        /// <summary>
        /// Refresh items in filter param list
        /// </summary>
        private void RefreshParamList()
        {
            // The list is cleared first, so every early return leaves it empty.
            _filterParamList.Clear();
            var filterParams = _selectedFilter?.Filter.Params();
            if ( null == filterParams
              || 0 == filterParams.Length )
            {
                return;
            }

            // When the sensor already has this filter type, its instances are listed in
            // DescriptionId2Filter. For each parameter index an adaptor gathers that parameter
            // from every instance. A filter with two parameters on three entries gives two
            // adaptors of three parameters each, and editing one sets it on all three instances.
            // Each instance's Params() must have at least as many entries as the plugin filter's.
            var preSelected = _selectedSensor?.FindFilter(_selectedFilter.Filter.GetFilterType());
            if ( null != preSelected )
            {
                for ( var i = 0; i < filterParams.Length; ++i )
                {
                    var adaptor = new ParamAdaptor( preSelected.DescriptionId2Filter.Count );
                    var t = 0;
                    foreach ( var filter in preSelected.DescriptionId2Filter )
                    {
                        adaptor.Parameters[t] = filter.Value.Params()[i];
                        ++t;
                    }
                    AddFilterParamToList(adaptor);
                }
                return;
            }

            // Otherwise the plugin filter's own parameter objects are shown and edited directly.
            foreach ( var datum in filterParams )
            {
                AddFilterParamToList(datum);
            }
        }

        /// <summary>
        /// Re-announces the sensor-dependent properties after the set of connected sensors changes;
        /// reading SelectedSensor again clears or resolves the selection.
        /// </summary>
        public void RefreshConnectedSensors()
        {
            OnPropertyChanged("AvailableSensors");
            OnPropertyChanged("SelectedSensor");
            OnPropertyChanged("IsAvailableSensorsEnabled");
            OnPropertyChanged("IsSubmitButtonEnabled");
            OnPropertyChanged("IsFiltersEnabled");
        }

        /// <summary>
        /// Presents one parameter across several filter instances: reads come from the first entry,
        /// and writes to Param set every entry. The caller fills Parameters after construction, and
        /// every slot must be set before any member is used.
        /// </summary>
        private class ParamAdaptor : IFilterParam
        {
            public readonly IFilterParam[] Parameters;

            public ParamAdaptor(int cnt)
            {
                Parameters = new IFilterParam[cnt];
            }

            public double Param
            {
                get { return Parameters[0].Param; }
                set { foreach ( var param in Parameters ) param.Param = value; }
            }

            public double[] AllowedValues() { return Parameters[0].AllowedValues(); }

            public bool HasMinMax() { return Parameters[0].HasMinMax(); }

            public double Max() { return Parameters[0].Max(); }

            public double Min() { return Parameters[0].Min(); }

            public string Name() { return Parameters[0].Name(); }

            public double RepresentingScale() { return Parameters[0].RepresentingScale(); }
        }
        #endregion
    }
}
