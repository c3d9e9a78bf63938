/*
 * Builds and refreshes the sensor panel for one hub port in a WPF view. A hub info event looks up
 * the port whose number equals PortNumber, builds one SensorDataViewModel per sensor with holders
 * for data values, chip ID, registers and modes, and picks the grid size from the sensor count.
 * Samples from the hub manager go into the matching holder along with a rate estimate, and a 200
 * ms timer turns those raw numbers into display strings. Mode-value events rerun a mask from
 * MainViewModel that enables modes and limits their choices, and other events handle selection,
 * setting modes, warnings and disconnection.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using EventAggregator;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Config;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.ViewModels.SensorDataViewModels.SubViewModels;

namespace SensorEvaluation.ViewModels.SensorDataViewModels
{
    /// <summary>
    /// The SensorDataPortViewModel act as a view model for the SensorDataPortView, and give thee SensorDataPortView acceses to:
    /// SensorDataViewModels - A list containing all SensorDataViewModels to display in the SensorDataPortView
    /// </summary>
    /// <seealso cref="SensorEvaluation.ViewModels.SensorDataViewModels.ISensorDataViewModel" />
    public class SensorDataPortViewModel : ViewModelBase, ISensorDataViewModel, ISubscriber<SensorModeValuesUpdated>, ISubscriber<SensorHubInfoEvent>, ISubscriber<SensorDataPortSelected>, ISubscriber<SensorSetMode>, ISubscriber<RemoveAllWarningMessage>, ISubscriber<SensorHubDisconnectedEvent>
    {
        /// <summary>
        /// Process-wide aggregator that delivers every event type this class implements ISubscriber
        /// for; it is set once in the constructor.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Fires every 200 ms while running (AutoReset is left at its default of true). Each tick
        /// reformats all holder values, so new samples show up on screen within about that delay.
        /// </summary>
        private readonly Timer _updateTimer = new Timer(200);
        /// <summary>
        /// Lock handed to WPF for SensorHubs, so that bindings and any code that changes the
        /// collection under this lock stay in step across threads.
        /// </summary>
        private readonly object _sensorHubsLockObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="SensorDataPortViewModel"/> class.
        /// </summary>
        public SensorDataPortViewModel()
        {
            // The SensorHubs getter creates the collection on first read, so the collection
            // already exists before synchronization is enabled for it below.
            if (SensorHubs == null)
            {
                SensorHubs = new ObservableCollection<SensorHub>();
            }

            // Registers the hub collection with WPF so a bound view can accept change
            // notifications that come from threads other than the UI thread.
            BindingOperations.EnableCollectionSynchronization(SensorHubs, _sensorHubsLockObj);
            _sensorDataViewModels = new ObservableCollection<SensorDataViewModel>();
            // The readonly field is always null at this point, so every new instance takes the
            // singleton and subscribes itself to all of its event interfaces.
            if (_eventAggregator == null)
            {
                _eventAggregator = EventAggregator.EventAggregator.Instance;
                _eventAggregator.SubscribeEvent(this);
            }
            // The timer is only wired up here; it starts once a hub info event has built the
            // sensor view models.
            _updateTimer.Elapsed += UpdateTimer_Elapsed;
        }

        /// <summary>
        /// Called before the view model list is rebuilt, so a tick does not walk a collection that
        /// is being replaced.
        /// </summary>
        private void TimerStop()
        {
            _updateTimer.Stop();
        }

        private void TimerStart()
        {
            _updateTimer.Start();
        }
        /// <summary>
        /// Runs on a thread-pool thread, because the timer has no synchronizing object. It only
        /// copies numbers that SensorDataReceived stored into the holders' display strings, so the
        /// text refreshes at the timer rate rather than the sample rate.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            foreach (var sensorVM in SensorDataViewModels)
            {
                foreach (var holder in sensorVM.SensorDataTypeValueHolderList)
                {
                    var val = holder.SensorDataFrequency;
                    // A frequency of 0 means no rate has been computed yet, so the previous text
                    // (initially empty) is left in place.
                    if (val != 0)
                    {
                        // For example, a frequency of 4.96 is shown as "(5.0 Hz)". The one-decimal
                        // format follows the current culture.
                        holder.SensorPropertyFrequency = "(" + $"{val:0.0}" + " Hz)";
                    }
                    double dVal = holder.SensorData;
                    // Holders that never received a sample still have value 0 and timestamp 0.
                    // They keep their initial text, so the first row, which holds the sensor type,
                    // and the chip ID row are not overwritten with "0.00".
                    if (dVal != 0 || holder.LastDataTimeStamp != 0)
                    {
                        // Rounded to two places and padded, so 3.14159 is shown as "3.14" and 2 as
                        // "2.00".
                        holder.SensorPropertyValue = $"{Math.Round(dVal,2):0.00}";
                    }
                }
            }
        }

        // from ISensorDataViewModel
        /// <summary>
        /// Name specifies the name of the SensorDataPort, i.e. "Port 1" for SensorDataPortView 1.
        /// </summary>
        public string Name { get; set; }

        // from ISensorDataViewModel
        /// <summary>
        /// PortNumber specifies the SensorhubPort number that the SensorDataPortView will present SensorData from.
        /// </summary>
        public int PortNumber { get; set; }

        /// <summary>
        /// Backing field for RowCount; it is set from the sensor count in the hub info handler.
        /// </summary>
        private int _rowCount;

        /// <summary>
        /// RowCount decides how many rows is allocated to presenting SensorData in the SensorDataPortView.
        /// The possible values are:
        ///   1 - one long Sensor in the left column
        ///   2 - two normal Sensor in the left column
        /// </summary>
        public int RowCount
        {
            get => _rowCount;
            set
            {
                // Raises the change notification, so the view's grid resizes when a new hub layout
                // is applied.
                _rowCount = value;
                OnPropertyChanged("RowCount");
            }
        }

        /// <summary>
        /// Backing field for ColumnCount; it is set together with RowCount for each hub info event.
        /// </summary>
        private int _columnCount;

        /// <summary>
        /// ColumnCount decides how many columns is allocated to presenting SensorData in the SensorDataPortView.
        /// The possible values are:
        ///   1 - two long Sensors in the left column
        ///   2 - add two normal Sensors to the right column
        /// </summary>
        public int ColumnCount
        {
            get => _columnCount;
            set
            {
                _columnCount = value;
                OnPropertyChanged("ColumnCount");
            }
        }

        #region CompositeCollection
        /// <summary>
        /// Replaced as a whole by the hub info handler rather than edited item by item, so the view
        /// rebinds once per new hub layout.
        /// </summary>
        private ObservableCollection<SensorDataViewModel> _sensorDataViewModels;
        /// <summary>
        /// Holds at most one hub, because the hub info handler clears the collection before adding
        /// the current hub. UpdateSensorSetting reads the first entry.
        /// </summary>
        private ObservableCollection<SensorHub> _sensorHubs;
        /// <exclude />
        public ObservableCollection<SensorDataViewModel> SensorDataViewModels
        {
            // Lazily creates an empty collection, so the event handlers can enumerate it before
            // any hub has been seen.
            get => _sensorDataViewModels ?? (_sensorDataViewModels = new ObservableCollection<SensorDataViewModel>());
            set
            {
                _sensorDataViewModels = value;
                OnPropertyChanged("SensorDataViewModels");
            }
        }
       

        public ObservableCollection<SensorHub> SensorHubs
        {
            // Never returns null. The setter raises no change notification, because the view binds
            // to the collection's contents, which are guarded by the lock object.
            get => _sensorHubs ?? (_sensorHubs = new ObservableCollection<SensorHub>());
            set
            {
                _sensorHubs = value;
            }
        }
        #endregion

        /// <summary>
        /// Handles SensorHubInfoEvent events, that contains the SensorHub, contaioning info of how to populate the SensorDataPortView.
        /// Collect all the needed information to understand the hardware configuration of the SensorHub.
        /// Create the corresponding SensorDataViewModel's for each SensorData to be received.
        /// 
        /// Subscribes to SensorData updates from the SensorHub with the SensorHubManager that is received in the SensorHubInfoEvent. 
        /// </summary>
        /// <param name="e">SensorHubInfoEvent, wich contains the SensorHub used to set up the SeonsorDataPortView</param>
        public void OnEventHandler(SensorHubInfoEvent e)
        {
            // Stops the refresh so the timer does not touch holders while a new layout is built.
            // The timer is started again only when a matching port is found, so on an early return
            // or a failure the display stays frozen.
            TimerStop();
            try
            {
                if (SensorHubs == null)
                {
                    SensorHubs = new ObservableCollection<SensorHub>();
                }


                // Clearing the collection keeps at most one hub in it, the one from the latest
                // event.
                if (SensorHubs.Count != 0)
                {
                    SensorHubs.Clear();
                }

                // With no hub the method leaves the collection empty and the timer stopped.
                if (e.SensorHubManager.SensorHub == null)
                {
                    return;
                }

                SensorHubs.Add(e.SensorHubManager.SensorHub);

                // PortNumber must be set before this event arrives. If no port matches, the
                // handlers are still attached but no view models are built.
                var sensorHubPort = e.SensorHubManager.SensorHub.SensorHubPorts.Find(p => p.PortNumber == PortNumber);
                // Each matching sample and each error message from this manager is routed to this
                // instance. Each event handled attaches the handlers once more.
                e.SensorHubManager.SensorDataReceived += SensorDataReceived;
                e.SensorHubManager.SensorErrorMessageReceived += SensorHubManager_SensorErrorMessageReceived;
                if (sensorHubPort != null)
                {
                    var svmCollection = new ObservableCollection<SensorDataViewModel>();
                    RowCount = 2;
                    ColumnCount = 2;

                    int numOfSensors = sensorHubPort.Sensors.Count;
                    // Layout by sensor count: 1 sensor gives a 1x1 grid, 2 give two rows in one
                    // column, and any other count (0 or 3 and more) gives a 2x2 grid.
                    if (numOfSensors == 1)
                    {
                        RowCount = 1;
                        ColumnCount = 1;
                    }
                    else if (numOfSensors == 2)
                    {
                        RowCount = 2;
                        ColumnCount = 1;
                    }
                    else
                    {
                        RowCount = 2;
                        ColumnCount = 2;
                    }

                    // Running index that places sensors in the grid: 0→(row 0, col 0), 1→(1,0),
                    // 2→(0,1), 3→(1,1). The left column fills top to bottom before the right one.
                    int col = 0;             
                    foreach (var sensor in sensorHubPort.Sensors)
                    {
                        // Converts the hub-wide sensor id into a slot within this port, assuming
                        // four slots per port that start at PortNumber*4+1. For example, port 1
                        // with id "6" gives 6-5=1. A non-numeric id, or a slot outside
                        // SensorPosition, throws, and the catch below logs it and abandons the
                        // whole layout.
                        int pos = short.Parse(sensor.Id) - (sensorHubPort.PortNumber * 4 + 1);
                        var svm = new SensorDataViewModel
                        {
                            PortId = sensor.Port,
                            SensorHubManager = e.SensorHubManager,
                            Row = col % 2,
                            Column = col / 2,
                            SenId = sensor.Id,
                            IsSelected = false,
                            IsSensorActive = true,
                            SensorName = sensorHubPort.Name + " : " + sensor.Name
                        };
                        col++;

                        // Fresh lists per sensor. Row order matters: first the type row, then one
                        // row per data descriptor, then the chip ID row.
                        svm.SensorDataTypeValueHolderList = new ObservableCollection<SensorDataTypeValueHolder>();
                        svm.SensorModeValueHolderList = new ObservableCollection<SensorModeValueHolder>();
                        svm.SensorRegisterValueHolderList = new ObservableCollection<SensorRegisterValueHolder>();

                        // First row shows the sensor type as its value. Its type key stays unset,
                        // so incoming samples are matched to the descriptor rows instead.
                        var typeVal = new SensorDataTypeValueHolder
                        {
                            SensorPropertyName = sensor.Name,
                            SensorPropertyValue = sensor.Type,
                            LastDataTimeStamp = 0
                        };
                        svm.SensorDataTypeValueHolderList.Add(typeVal);

                        // Marks which of the port's slots this sensor occupies, so the view can
                        // show its position.
                        svm.SensorPosition.ElementAt(pos).IsActive = true;
                        svm.SensorPosition.ElementAt(pos).SensorId = sensor.Id ?? "";

                        foreach (var dataDescriptor in sensor.DataDescriptors)
                        {
                            // SensorPropertyType holds the descriptor id. SensorDataReceived
                            // compares it with each sample's data id to find the row to update.
                            var holder = new SensorDataTypeValueHolder
                            {
                                SensorPropertyName = dataDescriptor.Name,
                                SensorPropertyType = dataDescriptor.Id,
                                SensorPropertyUnit = dataDescriptor.Unit,
                                SensorPropertyFrequency = "",
                                LastDataTimeStamp = 0
                            };
                            svm.SensorDataTypeValueHolderList.Add(holder);
                        }

                        var chipId = string.Empty;
                        // Multigas chip IDs are shown in uppercase hex (255 becomes "FF"). All
                        // other types show the decimal value, appended to the empty string.
                        if (sensor.Type == "Multigas")
                        {
                            chipId = sensor.ChipId.ToString("X") ?? "";
                        }
                        else
                        {
                            chipId += sensor.ChipId;
                        }
                        
                        // No type key and no timestamp, so this row keeps its text and is never
                        // refreshed by samples or by the timer.
                        var chipIdHolder = new SensorDataTypeValueHolder
                        {
                            SensorPropertyName = "Sensor Chip ID",
                            SensorPropertyValue = chipId,
                        };
                        svm.SensorDataTypeValueHolderList.Add(chipIdHolder);

                        foreach (var register in sensor.Registers)
                        {
                            // Register rows are display-only text with "Add: " and "Val: "
                            // prefixes, built once from the hub info.
                            var regholder = new SensorRegisterValueHolder
                            {
                                SensorId = sensor.Id,
                                RegisterName = register.Name,
                                RegisterAddress = "Add: " + register.Address,
                                RegisterValue = "Val: " + register.Value
                            };
                            svm.SensorRegisterValueHolderList.Add(regholder);
                        }

                        foreach (var mode in sensor.Modes)
                        {
                            // The selected item and the current value both start from the hub's
                            // reported value. SensorModeValuesUpdated later overwrites only
                            // CurrentModeValue.
                            var modeholder = new SensorModeValueHolder
                            {
                                SensorHubManager = e.SensorHubManager,
                                Command = mode.Command,
                                ModeName = mode.Name,
                                SensorId = sensor.Id ?? "",
                                PortId = sensorHubPort.PortNumber,
                                SelectedModeItem = mode.CurrentValue,
                                CurrentModeValue = mode.CurrentValue,
                                Unit = mode.Unit
                            };

                            // Picks the editor for the mode. "vol" uses the sound options. Modes
                            // with possible values get a drop-down list, and the rest a free-text
                            // box. Hidden keeps layout space, while Collapsed removes it.
                            if (mode.Command == "vol")
                            {
                                modeholder.SoundOptionsVisibility = Visibility.Visible;
                                modeholder.TextBoxVisibility = Visibility.Hidden;
                                modeholder.ModeOptionVisibility = Visibility.Hidden;
                            }
                            else
                            {
                                modeholder.SoundOptionsVisibility = Visibility.Collapsed;
                                if (mode.PossibleValues.Count > 0)
                                {
                                    modeholder.TextBoxVisibility = Visibility.Collapsed;
                                    modeholder.ModeOptionVisibility = Visibility.Visible;
                                }
                                else
                                {
                                    modeholder.TextBoxVisibility = Visibility.Visible;
                                    modeholder.ModeOptionVisibility = Visibility.Hidden;
                                }
                            }

                            // Only the "coex" mode holder gets an event aggregator of its own.
                            if (mode.Command == "coex")
                            {
                                modeholder.InitEventAggregator();
                            }
                            // Fills the drop-down choices in the order the hub lists them. The
                            // mask logic may later replace this list.
                            foreach (String item in mode.PossibleValues)
                            {
                                modeholder.ModeOptions.Add(item);
                            }
                            svm.SensorModeValueHolderList.Add(modeholder);
                        }

                        svmCollection.Add(svm);
                    }

                    // Swapping in the finished collection raises one change notification, so the
                    // view never shows a half-built layout.
                    SensorDataViewModels = svmCollection;
                    TimerStart();
                }

            }
            catch (System.Exception ex)
            {
                // Any failure while building, such as a parse error or a bad slot index, ends up
                // here. The previous view models stay bound and the timer stays stopped.
                Common.Logger.err($"Could not handle sensor hub info event in SensorPortView. Issue: '{ex.Message}'.");
            }
        }

        private void SensorHubManager_SensorErrorMessageReceived(object sender, SensorErrorMessage message)
        {
            // Matches only by sensor id, among the sensors of this port.
            SensorDataViewModel sdvm = SensorDataViewModels.FirstOrDefault(p => p.SenId == message.SensorId);
            // Skips a message whose text already appears in the warning, so repeated reports do
            // not pile up. New messages are appended directly with no separator.
            if (sdvm != null && !sdvm.WarningMessage.Contains(message.Message))
                sdvm.WarningMessage = sdvm.WarningMessage + message.MessageClass + ": " + message.Message;
        }

        /// <summary>
        /// Receives every sample from the subscribed hub manager. It only stores the raw value and
        /// the rate; the timer formats them for display.
        /// </summary>
        private void SensorDataReceived(object sender, ISensorData<double> data)
        {
            var id = data.GetId();
            var valueType = data.GetDataId();
            long timestamp = data.GetTimeStamp();

            // Samples that arrive before any layout is built, or after a hub without this port,
            // are dropped.
            if (SensorDataViewModels.Count == 0)
            {
                return;
            }

            var svm = SensorDataViewModels.FirstOrDefault(md => md.SenId == id);
            // Looks up the row by sensor id and then by data id. Samples for unknown sensors or
            // data types are ignored.
            var valueHolder = svm?.SensorDataTypeValueHolderList?.FirstOrDefault(h => h.SensorPropertyType == valueType);
            if (valueHolder == null)
            {
                return;
            }

            valueHolder.SensorData = data.GetData();
            // A rate is computed only when the new timestamp is later than the last one, so
            // duplicate or older timestamps keep the previous rate and never divide by zero.
            if (valueHolder.LastDataTimeStamp < timestamp)
            {
                // For example, timestamps 2000 apart give 10000/2000 = 5.0. For the first sample
                // the stored timestamp is 0, so the sample's full timestamp is used as the gap.
                var frequency = Math.Round(10000d / (timestamp - valueHolder.LastDataTimeStamp), 1);
                valueHolder.SensorDataFrequency = frequency;
            }
            // Stored even when it is not newer, so the next rate is measured from the latest
            // sample received.
            valueHolder.LastDataTimeStamp = timestamp;
        }
        

        /// <summary>
        /// Handles SensorDataPortSelected events, that tell witch SensorId that i selected.
        /// 
        /// Sets the SensorDataViewModel for the SensorDataPortViewModel.SensorDataId corresponding to the SensorDataId received in the SensorDataPortSelected to selected.
        /// </summary>
        /// <param name="e">SensorDataPortSelected, wich contains the SensorDataId that the user just selected</param>
        public void OnEventHandler(SensorDataPortSelected e)
        {
            // Every sensor on this port is deselected first, so at most one stays selected after
            // the event, and selecting on another port deselects this one.
            foreach (var svm in SensorDataViewModels)
            {
                svm.IsSelected = false;
            }

            // The lambda ignores vm, so this test passes when the event's port equals PortNumber
            // and at least one view model exists.
            if (e.SensorId != null && SensorDataViewModels.FirstOrDefault(vm => PortNumber == e.PortNumber) != null)
            {
                var sdvm = SensorDataViewModels.FirstOrDefault(vm => vm.SenId == e.SensorId);
                if (sdvm != null)
                {
                    sdvm.IsSelected = true;
                }
            }
        }

        public void OnEventHandler(SensorModeValuesUpdated e)
        {
            // Each reported value updates the mode holder with the same command on the same
            // sensor, and then the mask is reapplied for that sensor.
            foreach (ModeValue mv in e.ModeValues)
            {
                var sdvm = SensorDataViewModels.FirstOrDefault(vm => vm.SenId == mv.SensorId);
                var holder = sdvm?.SensorModeValueHolderList?.FirstOrDefault(mod => mod.Command == mv.Command);
                if (holder != null)
                {
                    holder.CurrentModeValue = mv.Value;

                    // Reapplying after every change lets a new value immediately enable, disable
                    // or limit the sensor's dependent modes.
                    UpdateSensorSetting(mv.SensorId);
                }
            }
        }

        private void UpdateSensorSetting(string sensorId)
        {
            // March 2020 Create special way to deal with masking for CO sensor.

            var chip = SensorHubs.FirstOrDefault()?.GetSensor(sensorId);
            // Any failure in the mask pass, such as a parse error, an empty settings list or an
            // invalid range, is logged below. Changes already made to earlier modes are kept.
            try
            {
                // Masking needs both the sensor, found in the first hub, and a loaded mask.
                // Otherwise nothing is changed.
                if (chip != null && MainViewModel.Mask != null)
                {

                    // The mask entry is chosen by sensor type, so all sensors of one type share
                    // the same rules.
                    var sensorMaskSetting = MainViewModel.Mask.SensorMask.FirstOrDefault(p => chip.Type == p.Type);
                    var sensorModeValue = SensorDataViewModels.FirstOrDefault(p => p.SenId == sensorId);

                    if (sensorMaskSetting != null && sensorModeValue != null)
                    {
                        ObservableCollection<SensorModeValueHolder> sensorModeValueHolderList = sensorModeValue.SensorModeValueHolderList;
                        // The first setting's Mode names the controlling mode. Its current value
                        // picks which setting applies, and the first match wins.
                        SensorModeValueHolder currentMode = sensorModeValueHolderList.FirstOrDefault(p => p.Command == sensorMaskSetting.SensorSetting.First().Mode);

                        // A controlling mode that is missing or has no value yet leaves every mode
                        // as it is.
                        if (currentMode?.CurrentModeValue == null)
                        {
                            return;
                        }

                        // Compares the controlling value as a string, so "1" and "1.0" count as
                        // different settings.
                        var SensorSettingMask = sensorMaskSetting.SensorSetting.FirstOrDefault(p => p.Value == currentMode.CurrentModeValue);
                        if (SensorSettingMask == null)
                        {
                            return;
                        }

                        // Each parameter mask enables or disables the mode of the same name and
                        // then limits the modes it depends on.
                        foreach (var parameterMask in SensorSettingMask.ParameterMask)
                        {
                            if (parameterMask == null)
                            {
                                continue;
                            }

                            else if (parameterMask.IsDiscrete.Equals(true))
                            {
                                //discrete parameters, nothing additional to do, but need to apply the given restriction
                                SensorModeValueHolder sensorModeItem = sensorModeValueHolderList.FirstOrDefault(p => p.Command == parameterMask.Name);
                                // which could be wheather values: moderate, powersave and high accuracy
                                if (sensorModeItem != null)
                                {
                                    // Go through config file
                                    sensorModeItem.IsEnable = parameterMask.IsEnabled;
                                    // For a discrete parameter, each restriction changes another
                                    // mode's editor according to this parameter's current value.
                                    foreach (var restrictionItem in parameterMask.Restriction)
                                    {
                                        if (restrictionItem == null)
                                        {
                                            continue;
                                        }
                                        // Restrictions that name a mode this sensor lacks are
                                        // skipped.
                                        SensorModeValueHolder sensorMode = sensorModeValueHolderList.FirstOrDefault(p => p.Command == restrictionItem.Name);
                                        if (sensorMode != null)
                                        {
                                            if (restrictionItem.IsDiscrete.Equals(true))
                                            {
                                                //discrete, modes based
                                                sensorMode.ModeOptionVisibility = Visibility.Visible;
                                                // Choices come from the restriction entry whose
                                                // SelectedValue string equals the parameter's
                                                // current value. The comma-separated text is split
                                                // into options, so "a,b" gives two items. With no
                                                // match the old options stay.
                                                sensorMode.TextBoxVisibility = Visibility.Hidden;
                                                // If physical values, such as LEG, ACCE. MAG
                                                // check against the master Json file
                                                var value = restrictionItem.Value.FirstOrDefault(p => p.SelectedValue.ToString().Equals(sensorModeItem.CurrentModeValue));
                                                if (value != null)
                                                {
                                                    sensorMode.ModeOptions = new ObservableCollection<String>(value.Value.Split(','));
                                                }
                                            }

                                            // A continuous restriction switches the dependent mode
                                            // to a text box with limits.
                                            if (restrictionItem.IsDiscrete.Equals(false))
                                            {
                                                //inject all min max values from the restrictionItem which is a Dependency
                                                ShowTextBox(sensorMode, sensorModeItem, restrictionItem);
                                            }
                                        }
                                    }
                                }
                            }

                            //continuous => min max values
                            else if (parameterMask.IsDiscrete.Equals(false))
                            {
                                // For a continuous parameter, its own mode is enabled or disabled
                                // before its restrictions are handled.
                                SensorModeValueHolder sensorModeItem = sensorModeValueHolderList.FirstOrDefault(p => p.Command == parameterMask.Name);
                                if (sensorModeItem != null)
                                {
                                    //set the sate directly
                                    sensorModeItem.IsEnable = parameterMask.IsEnabled;
                                }

                                // With restrictions, the parameter limits its dependent modes.
                                // Without them, its own valid range is applied to its text box
                                // below.
                                if (parameterMask.Restriction != null && sensorModeItem != null)
                                {
                                    foreach (var restrictionItem in parameterMask.Restriction)
                                    {
                                        // Unlike the discrete branch, entries here are not checked
                                        // for null, so a null restriction throws and is logged by
                                        // the catch.
                                        SensorModeValueHolder sensorMode = sensorModeValueHolderList.FirstOrDefault(p => p.Command == restrictionItem.Name);
                                        if (sensorMode != null)
                                        {
                                            if (restrictionItem.IsDiscrete.Equals(true))
                                            {
                                                //discrete, modes based
                                                sensorMode.ModeOptionVisibility = Visibility.Visible;
                                                // The current value is parsed with the "en" culture
                                                // so that a decimal point is always read correctly,
                                                // whatever the machine's culture.
                                                sensorMode.TextBoxVisibility = Visibility.Hidden;

                                                // Use new string formatting to always have Decimal point   
                                                CultureInfo culture = new CultureInfo("en");
                                                // A value that is not numeric throws here, and the
                                                // rest of this sensor's mask pass is skipped.
                                                double currentModeValue = double.Parse(sensorModeItem.CurrentModeValue, culture);

                                                foreach (var item in restrictionItem.Value)
                                                {
                                                    // SelectedMin and SelectedMax must fit in a short,
                                                    // or parsing throws.
                                                    short selectedMin = short.Parse(item.SelectedMin.ToString());
                                                    short selectedMax = short.Parse(item.SelectedMax.ToString());

                                                    // Ranges are open below and closed above. With value
                                                    // 50, an entry (0,100] matches but (50,80] does not,
                                                    // and the first matching entry wins.
                                                    if (currentModeValue > selectedMin && currentModeValue <= selectedMax)
                                                    {
                                                        var optionArray = item.Value.Split(',');
                                                        sensorMode.ModeOptions = new ObservableCollection<String>(optionArray);
                                                        break;
                                                    }
                                                }
                                            }

                                            // Continuous restrictions with no values are skipped.
                                            if (restrictionItem.IsDiscrete.Equals(false) && restrictionItem.Value != null)
                                            {
                                                //inject all min max values from the restrictionItem which is a Dependency
                                                ShowTextBox(sensorMode, sensorModeItem, restrictionItem);
                                            }
                                        }
                                    }
                                }

                                else if (sensorModeItem != null)
                                {
                                    //directly inject the min max values from the parameterMask
                                    if (parameterMask.ValidValues.Min > parameterMask.ValidValues.Max)
                                    {
                                        // A range with min above max is rejected. It is logged
                                        // here, then thrown and logged again by the catch, which
                                        // stops the remaining parameters.
                                        string msg = "Invalid min(" + parameterMask.ValidValues.Min + ") / max(" + parameterMask.ValidValues.Max + ") in paramterMask=" + parameterMask.Name;
                                        Common.Logger.err(msg);
                                        throw new Exception(msg);
                                    }

                                    // The text box limits and the tooltip both come from
                                    // ValidValues. A tooltip reads, for example,
                                    // "[Min:Max]-[0:100], Press Tab".
                                    sensorModeItem.SetMinMax(parameterMask.ValidValues.Min,
                                        parameterMask.ValidValues.Max);
                                    sensorModeItem.TextBoxToolTip = "[Min:Max]-[" + parameterMask.ValidValues.Min + ":" + parameterMask.ValidValues.Max +
                                        "], Press Tab";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Mask failures are logged but not rethrown, so one bad setting does not break the
                // event handling.
                Common.Logger.err($"Failed to update sensor sesttings. Issue: '{ex.Message}'.");
            }
        }

        //April 2020 - added to handle the dependencies in the masking file
        private void ShowTextBox(SensorModeValueHolder sensorMode, SensorModeValueHolder sensorModeItem, SensorMasksSensorMaskSensorSettingParameterMaskRestriction restrictionItem)
        {
            // The list is hidden and the text box shown, so the limits below apply to typed input.
            sensorMode.ModeOptionVisibility = Visibility.Hidden;
            sensorMode.TextBoxVisibility = Visibility.Visible;

            // The limits come from the restriction entry whose SelectedValue string equals the
            // controlling mode's current value.
            var value = restrictionItem.Value.FirstOrDefault(p => p.SelectedValue.ToString().Equals(sensorModeItem.CurrentModeValue));
            // With no matching entry both limits are null, and the tooltip reads "Min> Max:, Press
            // Tab".
            string minValue = value?.AppliedMin.ToString();
            string maxValue = value?.AppliedMax.ToString();
            sensorMode.TextBoxToolTip = "Min>" + minValue + " Max:" + maxValue + ", Press Tab";

            //apply here the restriction values
            sensorMode.MaxValue = maxValue;
            // The limits are stored as text, exactly as converted here from AppliedMin and
            // AppliedMax.
            sensorMode.MinValue = minValue;
        }
        
        // This EventHandler activates when "Set" keypress on GUI.
        public async void OnEventHandler(SensorSetMode e)
        {
            // Only requests for this port are handled. Every port's instance receives the event.
            if (e == null || PortNumber != e.PortId || SensorDataViewModels == null)
            {
                return;
            }

            // The sensor must exist on this port, and its mode is found by sensor id and command.
            var holder = SensorDataViewModels.FirstOrDefault(p => p.SenId == e.SensorId);
            if (holder == null)
            {
                Common.Logger.err("SensorSetMode, couldn't find SensorDataViewModel for SensorId: " + e.SensorId);
                return;
            }
            var mode = holder.SensorModeValueHolderList?.FirstOrDefault(p => p.SensorId == e.SensorId && p.Command == e.Command);

            //Reset warning and add it again if something  goes wrong
            holder.WarningMessage = String.Empty;
            // A command this sensor lacks leaves only the cleared warning.
            if (mode != null)
            {
                // Everything after this await, including the cleanup below, runs only when
                // applying the mode reports success.
                if (await mode.AsyncApplyMode(e.Command, e.Value))
                {
                    //added to clear all error msg
                    foreach (var item in SensorDataViewModels)
                    {
                        // A successful set clears the warnings of every sensor on this port, not
                        // only the one that was changed.
                        item.WarningMessage = String.Empty;
                    }
                    //Clear just the one related to this sensor
                    var foundSensorDataPortModel = SensorDataViewModels.FirstOrDefault(p => p.SenId == e.SensorId);
                    if (foundSensorDataPortModel != null)
                    {
                        // Clears the result text of each mode of the changed sensor.
                        foreach (var item in foundSensorDataPortModel.SensorModeValueHolderList)
                        {
                            item.ResMessage = String.Empty;
                        }
                    }
                    //Apply the updated setting and refresh the GUI
                    await mode.AsyncGetAllModes();
                }
            }
        }

        // This EventHandler removes the warning messages of this port
        public void OnEventHandler(RemoveAllWarningMessage e)
        {
            // always use port id, to not collect all info 
            if (e.PortId != PortNumber) { return; }
            // remove the error msg
            foreach (var item in SensorDataViewModels)
            {
                // Only warnings are cleared. The result text on mode holders stays as it is.
                item.WarningMessage = String.Empty;
            }
        }

        public void OnEventHandler(SensorHubDisconnectedEvent e)
        {
            // The list is copied first, so the loop runs over a fixed set even if the collection
            // is replaced meanwhile.
            SensorDataViewModels.ToList().ForEach(sdvm =>
            {
                // The panel keeps its layout, but every sensor is shown inactive and every mode is
                // disabled with no selection, until a new hub info event rebuilds it.
                sdvm.IsSensorActive = false;
                sdvm.SensorModeValueHolderList.ToList().ForEach(smvh =>
                {
                    smvh.IsEnable = false;
                    smvh.SelectedModeItem = null;
                });
            });

        }
    }
}
