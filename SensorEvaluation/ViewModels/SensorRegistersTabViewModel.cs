/*
 * Backs a tab that shows the registers of one chosen sensor. Picking a sensor reads its register
 * layout from a JSON data sheet named after the sensor type, then asks the hub manager for each
 * register's value and adds view models to Registers one by one. Edited registers are written back
 * in parallel, after which the list is read again and a RegistersManipulatedEvent names the
 * sensor. Registers not in the data sheet can be added by address through the hidden-register
 * fields. The sensor list comes from SensorHubInfoEvent, and a SensorSettingsRestoredEvent for the
 * shown sensor clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using EventAggregator;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SensorEvaluation.Commands;
using SensorEvaluation.Common;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.ViewModels.SensorRegistersTabViewModels;

namespace SensorEvaluation.ViewModels
{
    /// <summary>
    /// The constructor subscribes this instance to the global event aggregator, so hub-info and
    /// settings-restored events arrive through the two OnEventHandler overloads.
    /// </summary>
    public class SensorRegistersTabViewModel : ViewModelBase, ISubscriber<SensorHubInfoEvent>, ISubscriber<SensorSettingsRestoredEvent>
    {
        private readonly MainViewModel _parentVm;

        /// <summary>
        /// get the SensorHubManager from the parent
        /// </summary>
        private ISensorHubManager SensorHubManager => _parentVm.SensorHubManager;

        private Sensor _selectedSensor;

        public ObservableCollection<SensorRegisterViewModel> Registers { get; }

        private bool _hiddenRegisterAddressVisibility;
        private bool _registerOperationsUiVisibility;

        public bool RegisterOperationsUiVisibility
        {
            get => _registerOperationsUiVisibility;
            set
            {
                _registerOperationsUiVisibility = value;
                OnPropertyChanged(nameof(RegisterOperationsUiVisibility));
            }
        }

        /// <summary>
        /// CanExecute of ReloadRegisters; it is false only while that command's body runs.
        /// </summary>
        private bool CanReloadRegisters { get; set; } = true;

        // counts register loads; a load that a later one has replaced stops adding registers
        private int _registersLoad;

        public Sensor SelectedSensor
        {
            get => _selectedSensor;
            set
            {
                // Selecting the same sensor again is ignored, so the list is not cleared and read
                // again. The setter raises no notification for SelectedSensor itself, so code that
                // sets it raises one, as the settings-restored handler does.
                if (value == _selectedSensor)
                    return;
                _selectedSensor = value;
                Registers.Clear();
                UpdateAllRegisters();

                // Register operations are shown only while a sensor is selected.
                RegisterOperationsUiVisibility = value != null;
            }
        }

        public List<Sensor> AvailableSensors { get; set; }

        public bool IsAvailableSensorsEnabled => AvailableSensors != null && 0 < AvailableSensors.Count;

        public SensorRegistersTabViewModel(MainViewModel parentVm)
        {
            _parentVm = parentVm;
            EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
            Registers = new ObservableCollection<SensorRegisterViewModel>();
        }

        public string HiddenRegisterAddress
        {
            set
            {
                // All digits are read as decimal ("42" gives 42), and a "0x" prefix means hex
                // digits follow ("0x1A" gives 26). Anything else adds nothing, and so does an
                // empty string, which passes the digit check but fails int.TryParse. A parsed
                // address needs SelectedSensor to be set, because its Id is passed on.
                var addr = -1;
                bool isInt = false;
                if (value.All(char.IsDigit))
                    isInt = int.TryParse(value, out addr);
                else if (value.StartsWith("0x"))
                    isInt = int.TryParse(value.Remove(0, 2), NumberStyles.HexNumber, null, out addr);
                if (isInt)
                    AddHiddenRegister(SelectedSensor.Id, addr);
            }
        }

        public bool HiddenRegisterAddressVisibility
        {
            get => _hiddenRegisterAddressVisibility;
            set
            {
                _hiddenRegisterAddressVisibility = value;
                OnPropertyChangedHiddenRegisterInterface();
            }
        }

        public string HiddenRegisterErrorMessage { get; private set; }

        /// <summary>
        /// Visible whenever the message is anything but the empty string, which is what
        /// AddHiddenRegister and ResetHiddenRegisterInterface store to hide it.
        /// </summary>
        public bool HiddenRegisterErrorMessageVisibility =>
    "" != HiddenRegisterErrorMessage;

        public string JsonTitle { get; set; }
        public string JsonDescription { get; set; }

        private ICommand _reloadRegisters;

        #region Commands

        public ICommand ReloadRegisters
        {
            get
            {
                return _reloadRegisters ?? (_reloadRegisters =
                           new DelegateCommand(() =>
                           {
                               CanReloadRegisters = false;

                               UpdateAllRegisters();

                               CanReloadRegisters = true;
                           }, () => CanReloadRegisters));
            }
        }
        private ICommand _setRegisters;
        private ICommand _showHiddenRegister;
        private ICommand _setHiddenRegisterAddress;
        private ICommand _exportRegisters;
        private bool _isSensorDataExporting = false;

        public ICommand SetHiddenRegisterAddress
        {
            get
            {
                return _setHiddenRegisterAddress ?? (_setHiddenRegisterAddress =
                           new DelegateCommand<TextBox>(val =>
                           {
                               // The TextBox is the command parameter. Its text goes to the
                               // HiddenRegisterAddress setter, which parses it and may add the
                               // register.
                               HiddenRegisterAddress = val.Text;
                           }));
            }
        }

        public ICommand ShowHiddenRegister
        {
            get
            {
                return _showHiddenRegister ?? (_showHiddenRegister =
                           new DelegateCommand(() =>
                               {
                                   HiddenRegisterAddressVisibility = true;
                               },
                               () => !HiddenRegisterAddressVisibility));
            }
        }

        public ICommand SetRegisters
        {
            get
            {
                return _setRegisters ?? (_setRegisters =
                           new DelegateCommand(async () =>
                           {
                               // The sensor is captured before the await, so the event names the
                               // sensor whose registers were written even if the selection changes
                               // meanwhile.
                               var sensor = SelectedSensor;
                               await SaveAndUpdateRegisters(
                                Registers.Where(r => r.Changed).ToList());

                               EventAggregator.EventAggregator.Instance.PublishEvent(
                                    new RegistersManipulatedEvent(sensor));
                           }, () => CanSetRegisters));
            }
        }

        public ICommand ExportRegisters
        {
            get
            {
                return _exportRegisters ?? (_exportRegisters =
                    new DelegateCommand(() =>
                    {
                        var saveFileDialog = new SaveFileDialog {
                            Filter = "CSV file (*.csv)|*.csv|Excel file (*.xlsx)|*.xlsx"
                        };

                        if (saveFileDialog.ShowDialog() == true)
                        {
                            ExportRegistersToFile(saveFileDialog.FileName, Path.GetExtension(saveFileDialog.FileName));
                        }
                    }, () => _isSensorDataExporting == false));
            }
        }

        private async void ExportRegistersToFile( string outputPath, string ftype)
        {
            _isSensorDataExporting = true;

            // HandleResult receives one of three values. -1 remains when the extension is neither
            // ".xlsx" nor ".csv", and the comparison is case-sensitive, so ".CSV" also gives -1.
            // -2 marks an exception. Any other value is the exporter's own result.
            var exportResult = -1;
            try
            {
                StatusBarViewModel.GetInstance.StatusBarMessage = $"Started Export of Sensor Data to File";

                if (ftype.Equals(".xlsx"))
                {
                    exportResult = await ExportViewModel.ExportToExcel(outputPath, Registers.ToArray());
                }
                else if (ftype.Equals(".csv"))
                {
                    exportResult = await ExportViewModel.ExportToCsv(outputPath, Registers.ToArray());
                }
            }
            catch (Exception e)
            {
                exportResult = -2;
                Logger.err($"Failed to export registers data to file. Issue: '{e.Message}'. FilePath={outputPath}.");
            }

            _isSensorDataExporting = false;

            ExportViewModel.HandleResult(exportResult, outputPath);
        }

        #endregion Commands

        public void RefreshConnectedSensors()
        {
            // Only a manager that exists but is disconnected clears the sensor list and registers
            // and hides the register UI. Both notifications below are raised in every case, so
            // bound lists refresh after OnEventHandler replaces AvailableSensors.
            if (SensorHubManager != null && !SensorHubManager.IsConnected)
            {
                AvailableSensors.Clear();
                if (Registers?.Count > 0)
                    Registers.Clear();
                RegisterOperationsUiVisibility = false;
            }

            OnPropertyChanged(nameof(AvailableSensors));
            OnPropertyChanged(nameof(IsAvailableSensorsEnabled));
        }

        private bool CanSetRegisters => Registers.FirstOrDefault(reg => reg.Changed) != null;

        public void UpdateRegisterValue(SensorRegisterViewModel registerVm)
        {
            Logger.info("UpdateRegisterValue:" + registerVm.Address + ";");

            // The read runs as a thread-pool task and the caller blocks on Wait, so this method
            // returns only after registerVm has the new value.
            var updateTask = Task.Run(async () =>
            {
                return await GetRegisterValue(SelectedSensor.Id, registerVm.Address);
            });

            updateTask.Wait();
            registerVm.ReloadValue(updateTask.Result);
        }

        /// <summary>
        /// Reads Config\DataSheets\&lt;sensorType&gt;.json relative to the working directory and
        /// returns its register list. It returns null when the file is not a JSON array of
        /// registers. In that case JsonTitle and JsonDescription are set instead: from the "title"
        /// and "description" tokens when the file holds a JSON object, or from the sensor type and
        /// a fixed text when reading fails.
        /// </summary>
        private List<RegisterUiLayer> LoadDataSheet(string sensorType)
        {
            List<RegisterUiLayer> hubRegisters = null;
            try
            {
                using (var r = new StreamReader(Path.Combine("Config\\DataSheets", $"{sensorType}.json")))
                {
                    var json = r.ReadToEnd();
                    hubRegisters = JsonConvert.DeserializeObject<List<RegisterUiLayer>>(json);
                }
            }
            catch(JsonException)
            {
                // The file is read a second time because the first reader is already disposed.
                // Only text that starts with "{" is parsed as an object.
                using (var r = new StreamReader(Path.Combine("Config\\DataSheets", $"{sensorType}.json")))
                {
                    var jsonString = r.ReadToEnd();
                    if (jsonString.StartsWith("{"))
                    {
                        try
                        {
                            var json = JObject.Parse(jsonString);
                            JsonTitle = (string)json.SelectToken("title");
                            JsonDescription = (string)json.SelectToken("description");
                            OnPropertyChanged(nameof(JsonTitle));
                            OnPropertyChanged(nameof(JsonDescription));
                        }
                        catch(Exception e)
                        {
                            Logger.warn($"Error parsing datashit {sensorType}.json ." + e.Message);
                            JsonTitle = sensorType;
                            JsonDescription = "Registers information not available.";
                            OnPropertyChanged(nameof(JsonTitle));
                            OnPropertyChanged(nameof(JsonDescription));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.warn("Error loading the Data Sheet. " + e.Message);
                JsonTitle = sensorType;
                JsonDescription = "Registers information not available.";
                OnPropertyChanged(nameof(JsonTitle));
                OnPropertyChanged(nameof(JsonDescription));
            }
            return hubRegisters;
        }

        private async Task<int> GetRegisterValue(string sensorId, int address)
        {
            return await SensorHubManager.GetRegisterValue(sensorId, address);
        }

        private async Task<Register> GetRegister(string sensorId, int address)
        {
            return await SensorHubManager.GetRegister(sensorId, address);
        }

        /// <summary>
        /// Order of steps: bump the load counter, keep the old shown values, clear the list, read
        /// the data sheet, then read each register from the hub in data sheet order and append its
        /// view model as soon as its value arrives.
        /// </summary>
        private async void UpdateAllRegisters()
        {
            // The counter is incremented before the null check. So even a load that exits early
            // makes every earlier load that is still waiting stop at its next check.
            var load = ++_registersLoad;
            if (SelectedSensor == null || Registers == null)
                return;

            // Old binary values are kept by position, not by address. The array is null when the
            // list was empty.
            var registersBeforeReload = Registers.Count == 0 ? null : Registers.Select(reg => reg.BinaryShownValue).ToArray();

            Registers.Clear();
            ResetHiddenRegisterInterface();

            var hubRegisters = LoadDataSheet(SelectedSensor.Type);

            // Without a data sheet the list stays empty, and the title fields set by LoadDataSheet
            // take its place.
            if (hubRegisters == null)
                return;

            hubRegisters.ForEach(reg =>
            {
                reg.BitGroups.ToList().ForEach(bg => { bg.RegisterLenght = reg.Lenght; });
            });

            var counter = 0;
            foreach (var reg in hubRegisters)
            {
                reg.Value = await GetRegisterValue(_selectedSensor.Id, reg.Address);
                // A newer selection or reload has bumped the counter while this load waited.
                // Returning here keeps this stale load's registers out of the newer list.
                if (load != _registersLoad)
                    return;
                reg.BitGroups.ToList().ForEach(bg => { bg.RegisterLenght = reg.Lenght; });

                var vm = new SensorRegisterViewModel(this, reg);
                // Example: with 3 registers before the reload and 5 now, the first 3 view models
                // get the old values at indexes 0 to 2, and the last 2 use their own current
                // value.
                vm.RegisterBeforeReload = registersBeforeReload != null && counter < registersBeforeReload.Length ?
                    registersBeforeReload[counter++] :
                    vm.BinaryShownValue;
                Registers.Add(vm);
            }
        }

        /// <summary>
        /// The register is read from the hub before the duplicate check. It is appended only when
        /// no register has the same address; otherwise the address field stays open and shows an
        /// error.
        /// </summary>
        private async void AddHiddenRegister(string sensorid, int address)
        {
            HiddenRegisterErrorMessage = "";
            var register = await GetRegister(sensorid, address);

            if (Registers.FirstOrDefault(r => r.Address == address) == null)
            {
                HiddenRegisterAddressVisibility = false;
                Registers.Add(new SensorRegisterViewModel(this, register));
                ResetHiddenRegisterInterface();
            }
            else
            {
                HiddenRegisterErrorMessage = "Register at address " + IntToHex(address) + "is already present.";
                OnPropertyChangedHiddenRegisterInterface();
            }

            OnPropertyChanged("Registers");
        }

        private void ResetHiddenRegisterInterface()
        {
            // An empty address parses to nothing, so this adds no register and only resets the
            // field's state.
            HiddenRegisterAddress = "";
            HiddenRegisterErrorMessage = "";
            HiddenRegisterAddressVisibility = false;
            OnPropertyChangedHiddenRegisterInterface();
        }

        private void OnPropertyChangedHiddenRegisterInterface()
        {
            CommandManager.InvalidateRequerySuggested();

            OnPropertyChanged(nameof(HiddenRegisterAddressVisibility));
            OnPropertyChanged(nameof(HiddenRegisterErrorMessage));
            OnPropertyChanged(nameof(HiddenRegisterErrorMessageVisibility));
        }

        public void OnEventHandler(SensorHubInfoEvent e)
        {
            // Collects the sensors of every hub port, in port order, into a new list that replaces
            // AvailableSensors.
            var sensors = new List<Sensor>();
            e.SensorHubManager.SensorHub.SensorHubPorts.ForEach(
                hub => hub.Sensors.ForEach(sensor => { sensors.Add(sensor); }));

            AvailableSensors = sensors;
            RefreshConnectedSensors();
        }

        public void OnEventHandler(SensorSettingsRestoredEvent e)
        {
            if (SelectedSensor != null && e.SensorId == SelectedSensor.Id)
            {
                // Setting null empties Registers and hides the register UI through the setter. The
                // notification is raised here because the setter raises none.
                SelectedSensor = null;
                OnPropertyChanged(nameof(SelectedSensor));
            }
        }

        /// <summary>
        /// Force async write of register values and update of current values. 
        /// </summary>
        /// <param name="registers">list of registers to be updated</param>
        private async Task SaveAndUpdateRegisters(List<SensorRegisterViewModel> registers)
        {
            // All writes start at once and are awaited together. A false result is counted as an
            // error in the log. An exception is logged and does not stop the reload below.
            var tasks = new List<Task<bool>>();

            foreach (var reg in registers.Where(r => r.Changed))
            {
                tasks.Add(SensorHubManager.SetRegister(SelectedSensor.Id,
                    reg.Address, reg.IntShownValue));
            }

            try
            {
                var results = await Task.WhenAll(tasks.ToArray());
                Logger.info($"Updated {results.Length} registers with {results.Where(r => r == false).Count()}" +
                    " errors.");
            }
            catch (Exception e)
            {
                Logger.err("Error while updating register value. " + e.Message);
            }
            // The list is read again whether or not the writes succeeded.
            UpdateAllRegisters();
        }

        public string IntToHex(int val)
        {
            // Uppercase hex with at least two digits: 10 gives "0x0A", and 300 gives "0x12C".
            return "0x" + val.ToString("X2");
        }
    }
}
