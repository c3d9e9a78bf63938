/*
 * Holds the root of the sensor explorer tree together with bulk enable and disable commands for
 * every sensor. A SensorHubInfoEvent replaces the whole collection with one new SensorHubViewModel
 * built from the event's manager and the main view model's filter manager. It then starts loading
 * all modes and fills PropertyList with the data descriptor names of the first sensor on port 0. A
 * disconnect event removes the matching hub. ToggleAllHubSensorsTo walks every hub, port and
 * sensor, retrying each sensor until it reaches the wanted state, and its result decides whether a
 * DisableAllHubSensorsEvent leads to the chart export event or an error box.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using SensorEvaluation.Commands;
using SensorEvaluation.Common;
using SensorEvaluation.EventAggregator;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.ViewModels
{
    public class SensorExplorerViewModel : ViewModelBase, EventAggregator.ISubscriber<SensorHubInfoEvent>, EventAggregator.ISubscriber<SensorHubDisconnectedEvent>, EventAggregator.ISubscriber<DisableAllHubSensorsEvent>
    {
        /// <summary>
        /// Lock object given to BindingOperations.EnableCollectionSynchronization, so WPF bindings
        /// can use SensorHubs while event handlers change it from other threads.
        /// </summary>
        private readonly object _sensorHubsLockObj = new object();
        private readonly string TAG = "SensorEvaluation.ViewModels.SensorExplorerViewModel::";
        #region Members
        private ObservableCollection<SensorHubViewModel> _sensorHubs;
        private ObservableCollection<string> _propertyList;
        private bool _isSelected;
        private bool _isExpanded = true;

        public SensorExplorerViewModel()
        {
            // Create an empty collection of SensorHubVeiwModel instances
            SensorHubs = new ObservableCollection<SensorHubViewModel>();

            // Create as empty collection of strings
            PropertyList = new ObservableCollection<string>();

            // Enable thread synchronization on the SensorHubs
            BindingOperations.EnableCollectionSynchronization(SensorHubs, _sensorHubsLockObj);
            // Subscribes this instance to all three event types it implements.
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
        }

        #endregion

        #region Properties

        public ObservableCollection<SensorHubViewModel> SensorHubs
        {
            get => _sensorHubs;
            set
            {
                _sensorHubs = value;
                OnPropertyChanged("SensorHubs");
            }
        }

        private ObservableCollection<string> PropertyList
        {
            get => _propertyList;
            set
            {
                _propertyList = value;
                OnPropertyChanged("PropertyList");
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if(value != _isSelected)
                {
                    _isSelected = value;
                    System.Console.WriteLine(TAG + ".IsSelected = " + _isSelected.ToString());
                    OnPropertyChanged("IsSelected");
                }                
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    System.Console.WriteLine(TAG + "._isExpanded = " + _isExpanded.ToString());
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// Set through the delegate built in the info handler from the setter name
        /// "set_SelectedFilterModel"; that delegate is passed down to the filter view models.
        /// </summary>
        public object SelectedFilterModel { get; private set; }

        #endregion

        public void OnEventHandler(SensorHubInfoEvent e)
        {
            try
            {
                // Clears the previous hub and property names, so only the hub from the latest info
                // event is shown.
                if (0 != _sensorHubs.Count)
                {
                    _sensorHubs.Clear();
                }
                if(0 != PropertyList.Count)
                {
                    PropertyList.Clear();
                }

                // The SharedResources.SetObject delegate type has to match the property setter's
                // signature for CreateDelegate to bind.
                var svm = new SensorHubViewModel(e.SensorHubManager, MainViewModel.Instance.GetSensorFilterManager(),
                                                 System.Delegate.CreateDelegate(typeof(SharedResources.SetObject), this, "set_SelectedFilterModel"));
                // The collection was just emptied, so the add runs whenever the clear above
                // succeeded.
                if (false == _sensorHubs.Contains(svm))
                {
                    _sensorHubs.Add(svm);
                }

                // Fire-and-forget: mode loading continues after this handler returns, and its
                // exceptions do not reach the catch below.
                svm.GetAllModesAsync();

                if(0 != PropertyList.Count)
                {
                    return;
                }
                // Names come from the first sensor on port number 0; if there is no such port or
                // sensor, PropertyList stays empty.
                SensorHubPort port = e.SensorHubManager.SensorHub.SensorHubPorts.Find(p => p.PortNumber == 0);
                Sensor settingSensor = port?.Sensors.FirstOrDefault();
                if (null == settingSensor)
                {
                    return;
                }

                ObservableCollection<string> tmpPropertyList = new ObservableCollection<string>();
                foreach (var item in settingSensor.DataDescriptors)
                {
                    tmpPropertyList.Add(item.Name);
                }

                // A whole new collection is assigned so that one PropertyChanged tells the
                // bindings to refresh.
                PropertyList = tmpPropertyList;
            }
            catch (System.Exception ee)
            {
                Logger.err($"Failed to handle Sensor HUB Info event in SensorExplorer. Issue: '{ee.Message}'.");
            }
        }

        
        public void OnEventHandler(SensorHubDisconnectedEvent e)
        {
            if(null == e.SensorHub)
            {
                return;
            }

            try
            {
                // The hub is matched by comparing the manager's SensorHub with the event's hub
                // using ==; managers that are null are skipped.
                SensorHubViewModel svm = _sensorHubs.FirstOrDefault(s => s.SensorHubManager != null &&
                                                                    s.SensorHubManager.SensorHub == e.SensorHub);
                if (svm != null)
                {
                    _sensorHubs.Remove(svm);
                }
            }
            catch (System.Exception ee)
            {
                Logger.err($"Failed to handle Sensor HUB Disconnect event in Sensor Explorer ViewModel. Issue: '{ee.Message}'.");
            }
        }

        #region ICommand

        private ICommand _enableAllHubSensors;
        private ICommand _disableAllHubSensors;

        /// <summary>
        /// Created lazily and cached, so every binding reads the same command instance.
        /// </summary>
        public ICommand EnableAllHubSensors => _enableAllHubSensors ?? (
                                                      _enableAllHubSensors = new DelegateCommand(async () => await ToggleAllHubSensorsTo(SensorState.Enabled))
                                                  );

        public ICommand DisableAllHubSensors => _disableAllHubSensors ?? (
                                               _disableAllHubSensors = new DelegateCommand(async () => await ToggleAllHubSensorsTo(SensorState.Disabled))
                                           );

        // This function check if the state is already set for them associated with this command.
        // if the state is not yet set, it iterates until all the sensors come to the expected state.
        // else, it does nothing.
        private async Task<bool> ToggleAllHubSensorsTo(SensorState state)
        {
            // the IsActive value of a sensor not yet in the wanted state.
            var oppositeState = (state == SensorState.Disabled);

            // Do not perform anything if the the state of any sensor is not toggled
            // to the desired state.
            bool isSensorInOppositeState = false;
            // First pass: stops at the first sensor whose IsActive still equals oppositeState;
            // when disabling with every sensor already inactive, this returns true without any
            // call.
            foreach (var hub in SensorHubs)
            {
                foreach (var hPort in hub.SensorHubPorts)
                {
                    foreach (var sensor in hPort.Sensors)
                    {
                        if(sensor.IsActive != oppositeState) 
                        {
                            continue;
                        }
                        isSensorInOppositeState = true;
                        break;
                    }
                    if(isSensorInOppositeState) 
                    {
                        break;
                    }
                }
                if (isSensorInOppositeState)
                {
                    break;
                }
            }
            if(!isSensorInOppositeState)
            {
                return true;
            }

            bool res = false;
            bool allToggled = true; // whether every sensor ended in the wanted state, not only the last one toggled
            foreach(var hub in SensorHubs)
            {
                foreach(var hPort in hub.SensorHubPorts)
                {
                    // toggle all sensors on this port
                    foreach(var svm in hPort.Sensors)
                    {
                        // Up to five attempts (iRes 1000, 800, 600, 400, 200, then 0 ends the
                        // loop), each followed by a 200 ms wait, so a sensor that never changes
                        // costs about one second; the loop leaves early once IsActive flips.
                        for (int iRes = 1000; iRes>0 && svm.IsActive == oppositeState; iRes-=200)
                        {
                            switch(state)
                            {
                                case SensorState.Disabled: res = await svm.DisableSensorAsync(); break;
                                case SensorState.Enabled: res = await svm.EnableSensorAsync(); break;
                                default: throw new ArgumentOutOfRangeException(nameof(state), state, null);
                            }
                            // A false result is only logged, and the loop condition rechecks
                            // IsActive.
                            if (!res)
                            {
                                Logger.err($"toggleAllHubSensors to {state} failed, async call returned false");
                            }
                            await Task.Delay(200);
                        }
                        // A sensor still in the old state makes the overall result false, but the
                        // remaining sensors are still toggled one after another.
                        allToggled &= svm.IsActive != oppositeState;
                    }
                }
            }
            return allToggled;
        }

        #endregion ICommand

        /// <summary>
        /// async void: the publisher of the event does not wait for the toggling to finish.
        /// </summary>
        public async void OnEventHandler(DisableAllHubSensorsEvent e)
        {
            if (await ToggleAllHubSensorsTo(SensorState.Disabled))
            {
                // The export event is published only when every sensor reached the disabled state.
                EventAggregator.EventAggregator.Instance.PublishEvent(new HubDisabledExportChartEvent());
            }
            else
            {
                MessageBox.Show("Couldn't disable all sensor. Export operation aborted. Please try again.");
            }
        }

        enum SensorState
        {
            Disabled,
            Enabled
        }
    }
}
