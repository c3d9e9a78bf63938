/*
 * Keeps a bindable list of connectable sensor hubs, filled either from serial ports reported by a
 * port monitor or from discovered Bluetooth devices whose names contain "BRIRARA", and connects a
 * sensor hub manager to the selected entry. Scans start at construction, on port-change events, on
 * power resume, on every IsBluetooth assignment and, in Bluetooth mode while disconnected, from a
 * repeating 20-second timer. Each scan stores a timestamp before its await, so a scan whose result
 * arrives after a newer one has started drops its result. The IsConnected setter is the shared
 * switch: it updates the status bar, publishes a disconnect event and starts or stops the
 * Bluetooth timer. After a connect, the hub-info event hands the manager to MainViewModel,
 * publishes it and then starts the manager.
 */
namespace SensorEvaluation.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using System.Windows.Forms;
    using Common;
    using Commands;
    using Communications;
    using Communications.ApplicationLayer;
    using Communications.DataLinkLayer;
    using Communications.Helper;
    using Drivers;
    using EventAggregator;
    using InTheHand.Net.Sockets;
    using Microsoft.Win32;
    using Models.SensorHubModels;
    using WPFCustomMessageBox;
    using Application = System.Windows.Application;
    using Message = SensorEvaluation.Communications.Helper.Message;
    using MessageBox = System.Windows.MessageBox;
    using MessageBoxButton = System.Windows.MessageBoxButton;
    using MessageBoxImage = System.Windows.MessageBoxImage;
    using MessageBoxResult = System.Windows.MessageBoxResult;
    using MessageBoxOptions = System.Windows.MessageBoxOptions;
    using Timer = System.Threading.Timer;

    /// <summary>
    /// The device connector view model.
    /// </summary>
    public class ConnectorViewModel : ViewModelBase, ISubscriber<AppClosingEvent>
    {
        /// <summary>
        /// The bluetooth devices.
        /// </summary>
        private BluetoothDeviceInfo[] _btDevices;

        /// <summary>
        /// The selected device.
        /// </summary>
        private string _selectedDevice;

        /// <summary>
        /// The sensor hub manager.
        /// </summary>
        private ISensorHubManager _sensorHubManager;

        /// <summary>
        /// The is bluetooth.
        /// </summary>
        private bool _isBluetooth;

        /// <summary>
        /// The is connected.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// The port monitor.
        /// </summary>
        private SerialPortMonitor _serialPortMonitor = new SerialPortMonitor();

        /// <summary>
        /// The bluetooth pending.
        /// </summary>
        private Timer _bluetoothPending;

        /// <summary>
        /// The is suspending.
        /// </summary>
        private bool _isSuspending;

        /// <summary>
        /// The <see cref="_timeStampHandledDevices"/>.
        /// </summary>
        private long _timeStampHandledDevices;

        /// <summary>
        /// The time stamp of the latest bluetooth scan.
        /// </summary>
        private long _timeStampBluetoothScan;
        /// <summary>
        /// Backing list for Devices; scans clear and refill it in place rather than replacing it,
        /// so existing bindings keep tracking it.
        /// </summary>
        private ObservableCollection<string> _devices = new ObservableCollection<string>();
        /// <summary>
        /// Lock registered with WPF for _devices in the constructor.
        /// </summary>
        readonly object _devicesLockObject = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectorViewModel"/> class.
        /// </summary>
        public ConnectorViewModel()
        {
            // Subscribe to Windows events.
            SystemEvents.PowerModeChanged += this.OnPowerChanged;

            // Registers this instance so OnEventHandler receives AppClosingEvent.
            EventAggregator.Instance.SubscribeEvent(this);

            //Discover the connected serial port devices first.
            DiscoverSerialPortDevicesAsync(DateTime.UtcNow.Ticks);
            // The first scan is not awaited, so it runs only until its first await before this
            // subscription is made.
            _serialPortMonitor.PortsChanged += SerialPortMonitorPortsChanged;

            // Registers the lock so WPF accepts change notifications for _devices raised off the
            // UI thread, as happens when scans continue on other threads or the port monitor
            // raises events.
            BindingOperations.EnableCollectionSynchronization(_devices, _devicesLockObject);
        }

        /// <summary>
        /// Called when PowerModeChanged notification is received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PowerModeChangedEventArgs" /> instance containing the event data.</param>
        private void OnPowerChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only Resume and Suspend are handled; any other power mode is ignored.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    {
                        // Set flag to notify the view is resuming from suspension and was asleep.
                        this._isSuspending = false;

                        // Devices may have appeared or gone while asleep, so the list is rebuilt
                        // with the discovery method of the current mode.
                        if (this.IsBluetooth)
                        {
                            this.DiscoverBluetoothDevicesAsync();
                        }
                        else
                        {
                            DiscoverSerialPortDevicesAsync(DateTime.UtcNow.Ticks);
                        }

                        break;
                    }
                case PowerModes.Suspend:
                    {
                        // Set before disconnecting, so port-change events raised during suspension
                        // do not start serial scans (SerialPortMonitorPortsChanged checks this
                        // flag).
                        this._isSuspending = true;
                        if (this._sensorHubManager != null && this._sensorHubManager.IsConnected)
                        {
                            // The returned task is not awaited, so suspension continues without
                            // waiting for the disconnect to finish.
                            this._sensorHubManager.Disconnect();
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Gets or sets the selected device.
        /// </summary>
        public string SelectedDevice
        {
            get
            {
                // The getter auto-selects the first device when nothing is selected and the list
                // is not empty; the scans raise a SelectedDevice change after filling the list so
                // that bindings read it and trigger this. Example: selection null and list
                // ["COM3-x"] gives "COM3-x" and enables Connect.
                if (string.IsNullOrEmpty(this._selectedDevice) && 0 < this._devices.Count)
                {
                    this._selectedDevice = this._devices[0];
                    this.OnPropertyChanged(nameof(SelectedDevice));
                    this.OnPropertyChanged(nameof(IsConnectEnabled));
                }

                return this._selectedDevice;
            }

            set
            {
                // A null or empty selection turns IsConnectEnabled false.
                this._selectedDevice = value;
                this.OnPropertyChanged(nameof(SelectedDevice));
                this.OnPropertyChanged(nameof(IsConnectEnabled));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is device list enabled.
        /// When device list is empty, there's no device to connect to, so disable the list.
        /// </summary>
        public bool IsDevicesEnabled => this.IsConnected ? false : 0 < this._devices.Count;

        /// <summary>
        /// Start bluetooth pending, for the reason devices were never connected
        /// </summary>
        private void StartBluetoothPending()
        {
            // Only one timer exists at a time; its first tick comes 20000 ms after creation and
            // then every 20000 ms, on a thread-pool thread.
            if (this._bluetoothPending == null)
            {
                this._bluetoothPending = new Timer(this.BluetoothPendingTimeout, null, 20000, 20000);
            }
        }

        /// <summary>
        /// Stop bluetooth pending.
        /// </summary>
        private void StopBluetoothPending()
        {
            // The field is cleared before disposal, so a later StartBluetoothPending creates a
            // fresh timer instead of keeping a disposed one.
            var timer = this._bluetoothPending;
            this._bluetoothPending = null;
            timer?.Dispose();
        }

        /// <summary>
        /// Gets or sets a value indicating whether is bluetooth device selected.
        /// </summary>
        public bool IsBluetooth
        {
            get
            {
                return this._isBluetooth;
            }
            set
            {
                // Subscriptions change only on a real change of mode, so setting the same value
                // twice does not attach the port handler twice.
                if (this._isBluetooth != value)
                {
                    if (value)
                    {
                        // Unsubscribe
                        _serialPortMonitor.PortsChanged -= SerialPortMonitorPortsChanged;
                        this.StartBluetoothPending();
                    }
                    else
                    {
                        // Resubscribe
                        _serialPortMonitor.PortsChanged += SerialPortMonitorPortsChanged;
                        this.StopBluetoothPending();
                    }
                }

                // A scan runs on every assignment, even when the value did not change.
                this._isBluetooth = value;
                this.OnPropertyChanged(nameof(IsBluetooth));
                if (this._isBluetooth)
                {
                    this.DiscoverBluetoothDevicesAsync();
                }
                else
                {
                    DiscoverSerialPortDevicesAsync(DateTime.UtcNow.Ticks);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether is connect enabled.
        /// </summary>
        public bool IsConnectEnabled => !this._isConnected && !string.IsNullOrEmpty(this._selectedDevice);

        /// <summary>
        /// Gets or sets a value indicating whether is connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this._isConnected;
            }
            set
            {
                // Stored first so the notifications and checks below see the new state.
                this._isConnected = value;
                if (this._isConnected)
                {
                    // A connected hub needs no Bluetooth rescans, so the retry timer stops.
                    StatusBarViewModel.GetInstance.StatusBarMessage = "Connected";
                    this.StopBluetoothPending();
                }
                else
                {
                    // Every false assignment publishes the event, even when already disconnected;
                    // SensorHub is passed as null if no manager exists yet.
                    EventAggregator.Instance.PublishEvent(new SensorHubDisconnectedEvent(this._sensorHubManager?.SensorHub));
                    StatusBarViewModel.GetInstance.StatusBarMessage = "Disconnected";

                    if (this._isBluetooth)
                    {
                        // In Bluetooth mode a disconnect resumes the periodic rescans.
                        this.StartBluetoothPending();
                    }
                }

                this.OnPropertyChanged(nameof(IsConnected));
                this.OnPropertyChanged(nameof(IsConnectEnabled));
                this.OnPropertyChanged(nameof(IsDevicesEnabled));
                // Each property derived from _isConnected is notified here, since none of them
                // raise their own change.
                this.OnPropertyChanged(nameof(CanEnableBluetooth));
            }
        }

        /// <summary>
        /// Gets an value indicating whether to enable bluetooth mode.
        /// </summary>
        public bool CanEnableBluetooth => !this.IsConnected && BluetoothDataLink.IsBluetoothSupported();

        /// <summary>
        /// Discover serial port devices async.
        /// </summary>
        /// <param name="timeStamp">The <see cref="long"/> time stamp.</param>
        private async void DiscoverSerialPortDevicesAsync(long timeStamp)
        {
            // Timestamps only move forward: a call with ticks not newer than the last handled one
            // is ignored. Example: handled 100, call with 90 returns at once.
            if (this._timeStampHandledDevices >= timeStamp)
            {
                return;
            }

            // Claimed before the await, so a newer call overwrites it and this call drops its
            // result after the await.
            this._timeStampHandledDevices = timeStamp;

            StatusBarViewModel.GetInstance.StatusBarMessage = "Scanning USB devices..";

            // App.listAllCOMDevices is passed through to the monitor unchanged.
            var serialPortNames = await _serialPortMonitor.GetAvailableSerialPortsAsync(App.listAllCOMDevices);

            // another scan is handling the result already
            if (this._timeStampHandledDevices != timeStamp)
            {
                // A newer scan has claimed the timestamp, so its result wins.
                return;
            }

            // Cleared before the driver check, so the list stays empty while any driver dialogs
            // are open.
            Devices.Clear();
            if (serialPortNames == null || serialPortNames.Count == 0)
            {
                // With no ports found, DriverCheck may install drivers after asking the user; only
                // when it returns true is the port query repeated. The repeated query has no
                // timestamp check.
                if (DriverCheck())
                {
                    serialPortNames = await _serialPortMonitor.GetAvailableSerialPortsAsync(App.listAllCOMDevices);
                    Devices.Clear();
                }
            }                

            // Ports are listed only in serial mode.
            if (!this.IsBluetooth)
            {
                foreach (string serialPortName in serialPortNames)
                {
                    this.Devices.Add(serialPortName);
                }
                // The simulated hub entry is added last, only when the app offers it.
                if (App.offerSimulatedHub)
                    this.Devices.Add(App.SimulatedHubDevice);
                StatusBarViewModel.GetInstance.StatusBarMessage = this.Devices.Count != 0 ? "New device found!" : "No device found!";

                // While connected, the scan checks whether the connected hub is still present: its
                // Id, the port name for serial hubs, must be a substring of a listed entry.
                // Example: Id "COM3" matches "COM3-USB". If found, the method returns early and
                // skips the notifications below.
                if (this.IsConnected)
                {
                    if (this._sensorHubManager != null)
                    {
                        foreach (string dev in this.Devices)
                        {
                            if (dev.Contains(this._sensorHubManager.Id))
                            {
                                return;
                            }
                        }
                    }

                    // The connected device is gone, so the state is marked disconnected
                    // (publishing the event) before the manager itself is disconnected; a failing
                    // disconnect is only logged.
                    this.IsConnected = false;
                    try
                    {
                        if (this._sensorHubManager != null)
                        {
                            await this._sensorHubManager.Disconnect();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.err("Failed to get available devices. Issue: '" + ex.Message + "'.");
                    }
                }
            }

            // Raising SelectedDevice makes bindings read the getter, which selects the first entry
            // when none is selected.
            this.OnPropertyChanged(nameof(this.IsDevicesEnabled));
            this.OnPropertyChanged(nameof(this.SelectedDevice));
        }
        private bool DriverCheck()
        {
            // Asks whether a driver install is required for the device identified by these
            // arguments; any other answer means no device is present and no dialog is shown.
            var installationRequiredCheck = new BriraraDevices("0058", "0058").IsDriverInstallationRequired();
            if (installationRequiredCheck != BRIRARA_Dev_Install_Enum.BRIRARA_INSTALL_REQ)
            {
                Logger.info("No device found");

                return false;
            }

            // The user may decline; the box is shown on the default desktop and defaults to Yes.
            if (MessageBoxResult.No == MessageBox.Show("The Sensor Evaluation board is connected but no driver are installed. Proceed with Driver Installation?",
                "Driver installation procedure", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly))
            {
                Logger.info("Driver installation aborted.");
                return false;
            }

            var driversInstall = new DriverInstallation();
            // A failed first attempt is retried once with the argument false; any other result of
            // the first attempt is kept.
            var installationStatus = driversInstall.InitiateDriverInstallation(true);

            if(installationStatus == DriverInstallationStatus.DriverInstallFailed)
                installationStatus = driversInstall.InitiateDriverInstallation(false);

            // Success and restart-required both count as success, so the method returns true and
            // the caller queries the ports again.
            bool failed_install = false;
            switch (installationStatus)
            {
                case DriverInstallationStatus.DriverInstallSuccess:
                    Logger.info("Driver Installation Successfull");
                    MessageBox.Show("Drivers for Sensor Evaluation board successfully installed. ", "Driver Installation Successfull");
                    break;

                case DriverInstallationStatus.DriverInstallRequiresRestart:
                    Logger.info("Driver installation successfull. Windows restart required.");
                    MessageBox.Show("Drivers for Sensor Evaluation board successfully installed. Please restart Windows to use the board.", "Windows Restart required.");
                    break;

                case DriverInstallationStatus.DriverInstallFailed:
                default:
                    failed_install = true;
                    Logger.info("Driver Installation failed.");                    
                    break;
            }

            if (!failed_install)
                return true;

            // The message differs when the process lacks administrator rights, pointing the user
            // to run as administrator or extract the driver.
            var checkAdminMessage = "Drivers Installation Failed. Would you like to store the driver to your disk and proceed with the installation manually?";
            if (!DriverInstallation.CheckAdminRights())
                checkAdminMessage = "Drivers Installation Failed. Try again executing the Sensor Evaluation software as Administrator or choose \"Extract driver\" and proceed with manual installation.";

            // Dispatcher.Invoke runs the dialogs on the UI thread and blocks this method until
            // they close.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (MessageBoxResult.OK == CustomMessageBox.ShowOKCancel(checkAdminMessage,
                    "Driver installation failed.", "Extract driver", "Don't extract driver"))
                {
                    using (var dlg = new FolderBrowserDialog())
                    {
                        // Extraction runs only if the user confirms the folder dialog with a
                        // non-blank path; the outcome is logged.
                        if (dlg.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                        {
                            if (driversInstall.ExtractDriverFilesTo(dlg.SelectedPath))
                            {
                                var msg = "Driver installation files extracted to " + dlg.SelectedPath;
                                Logger.info(msg);
                                MessageBox.Show(msg, "Driver extracted");
                            }
                            else
                                Logger.info("Driver installation extraction aborted");
                        }
                    }
                }
            });                           

            // Returns false after a failed install even when extraction succeeded, so the caller
            // does not rescan.
            return false;
        }

        /// <summary>
        /// Serial Port Monitor Port changed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="Message"/> arguments.</param>
        private void SerialPortMonitorPortsChanged(object sender, Message args)
        {
            // A removal marks the state disconnected on the UI thread, empties the list and
            // disconnects the manager without awaiting it; no rescan follows, whereas any other
            // port event starts one unless suspended.
            if (UsbEventType.USB_Removal == args.Event)
            {
                Application.Current.Dispatcher.Invoke(() => this.IsConnected = false);
                //clear the Devices list
                this.Devices.Clear();

                this._sensorHubManager?.Disconnect();
            }
            else
            {
                if (this._isSuspending == false)
                {
                    // Each event passes a fresh timestamp, so a burst of events lets only the
                    // latest scan fill the list.
                    DiscoverSerialPortDevicesAsync(DateTime.UtcNow.Ticks);
                }
            }
        }

        /// <summary>
        ///  Method fires on pending timeout
        /// </summary>
        /// <param name="state"></param>
        private void BluetoothPendingTimeout(object state)
        {
            // The timer can still fire after the mode has switched away from Bluetooth, so the
            // mode is checked before scanning.
            if (this._isBluetooth)
            {
                this.DiscoverBluetoothDevicesAsync();
            }
        }

        /// <summary>
        /// Gets the device name.
        /// </summary>
        /// <param name="info">The <see cref="BluetoothDeviceInfo"/>.</param>
        /// <returns>The device name.</returns>
        private string GetDeviceName(BluetoothDeviceInfo info)
        {
            // This "name_address" form is also the key used by the list-equality check in
            // DiscoverBluetoothDevicesAsync and by the lookup in ConnectToBluetoothDeviceAsync.
            // Example: name "Hub", address A gives "Hub_A".
            return $"{info.DeviceName}_{info.DeviceAddress}";
        }

        /// <summary>
        /// Discover bluetooth devices async.
        /// </summary>
        private async void DiscoverBluetoothDevicesAsync()
        {
            Logger.info("Scanning available bluetooth devices.");
            StatusBarViewModel.GetInstance.StatusBarMessage = "Scanning devices..";

            // Uses local-time ticks, unlike the serial scan; the value is only compared with
            // itself after the await.
            this._timeStampBluetoothScan = DateTime.Now.Ticks;
            var scanTimeStamp = this._timeStampBluetoothScan;

            // async task
            this._btDevices = await BluetoothDataLink.DiscoverAsync();

            // another scan is handling the result already
            if (this.IsBluetooth == false || this._timeStampBluetoothScan != scanTimeStamp)
            {
                // The mode changed or a newer scan started while this one waited, so this result
                // is dropped.
                return;
            }

            // The rebuild is skipped when the discovered devices already match the list by count
            // and by name. Since the list keeps only names containing "BRIRARA", this shortcut
            // applies only when every discovered device has such a name.
            if (this._btDevices.Length == this._devices.Count && this._btDevices.All(t => this._devices.Contains(this.GetDeviceName(t))))
            {
                return;
            }

            this.Devices.Clear();

            int noBriraraDevices = 0;
            foreach (BluetoothDeviceInfo bdInfo in this._btDevices)
            {
                // The comparison is case-insensitive, since the name is upper-cased first.
                if (bdInfo.DeviceName.ToUpper().Contains("BRIRARA"))
                {
                    StatusBarViewModel.GetInstance.StatusBarMessage = "New device found!";
                    this.Devices.Add(this.GetDeviceName(bdInfo));
                    noBriraraDevices++;
                }
            }

            this.OnPropertyChanged(nameof(this.IsDevicesEnabled));
            this.OnPropertyChanged(nameof(this.SelectedDevice));
            // Set after the loop, so "No device found!" replaces the earlier scanning message when
            // nothing matched.
            if (noBriraraDevices == 0)
                StatusBarViewModel.GetInstance.StatusBarMessage = "No device found!";
        }

        /// <summary>
        /// Gets the available serial device.
        /// </summary>
        public ObservableCollection<string> Devices 
        {
            get
            {
                return _devices;
            }
            set
            {
                _devices = value;
                OnPropertyChanged("Devices");
            }
        }

        /// <summary>
        /// Gets the connect command.
        /// </summary>
        public System.Windows.Input.ICommand ConnectCommand
        {
            get
            {
                // A new command object is built on each read of the property.
                return new DelegateCommand(this.ConnectToDeviceAsync);
            }
        }

        /// <summary>
        /// Gets disconnect command.
        /// </summary>
        public System.Windows.Input.ICommand DisconnectCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Switching to serial mode first reattaches the port handler, stops the
                    // Bluetooth timer and starts a serial scan before the disconnect begins.
                    this.IsBluetooth = false;
                    this.DisconnectFromDeviceAsync();
                });
            }
        }

        /// <summary>
        /// Disconnect device async.
        /// </summary>
        private async void DisconnectFromDeviceAsync()
        {
            if (this._sensorHubManager == null)
            {
                return;
            }

            if (this.IsConnected)
            {
                // IsConnected takes the result of Disconnect, and the assignment after it leaves
                // the state disconnected whatever that result was.
                var res = await this._sensorHubManager.Disconnect();                
                this.IsConnected = !res;
                StatusBarViewModel.GetInstance.StatusBarMessage = "Disconnected";
                Logger.info("Disconnected device " + this.SelectedDevice);
                this.IsConnected = false;
            }

            // Detaches the handlers so the manager no longer calls back into this view model.
            if (!this.IsConnected)
            {
                this._sensorHubManager.SensorHubInfoReceived -= this.SensorHubInfoReceived;
                this._sensorHubManager.SensorModeChanged -= this.SensorModeChanged;
            }
        }

        /// <summary>
        /// Connect to device async.
        /// </summary>
        private async void ConnectToDeviceAsync()
        {
            // Stops a second connect while connected and a connect with nothing selected.
            if (this.IsConnected || string.IsNullOrEmpty(this.SelectedDevice))
            {
                return;
            }

            // Set to true before the await, so IsConnectEnabled turns false at once and the guard
            // above blocks repeated commands; the real result then replaces it, and a false result
            // publishes the disconnect event and, in Bluetooth mode, restarts the retry timer.
            this.IsConnected = true;

            if (this.IsBluetooth)
            {
                Logger.info("Connected Bluetooth Device " + this.SelectedDevice);
                // On this path the status bar text comes only from the IsConnected setter.
                this.IsConnected = await this.ConnectToBluetoothDeviceAsync();
            }
            else
            {
                Logger.info("Connected Cable Device " + this.SelectedDevice);
                this.IsConnected = await this.ConnectToSerialDeviceAsync();
                StatusBarViewModel.GetInstance.StatusBarMessage = this.IsConnected ? "Connected" : "Error in connecting to device.";
            }
        }

        /// <summary>
        /// Connect to bluetooth device async.
        /// </summary>
        /// <returns>Returns the <see cref="Task"/> object.</returns>
        private async Task<bool> ConnectToBluetoothDeviceAsync()
        {
            // Finds the device by the same name form as GetDeviceName; with no completed scan
            // _btDevices is null and the method returns false.
            var deviceInfo = this._btDevices?.FirstOrDefault(bt => $"{bt.DeviceName}_{bt.DeviceAddress}" == this.SelectedDevice);
            if (deviceInfo == null)
            {
                return false;
            }

            // The Bluetooth device is reached through the serial port mapped to its address; with
            // no such port the connect fails.
            var serialPortAddress = await SerialPortMonitor.GetSerialPortAddressForDeviceId(deviceInfo.DeviceAddress.ToString());
            if (string.IsNullOrEmpty(serialPortAddress))
            {
                return false;
            }

            // The port is opened at 115200 baud, as on the cable path.
            var dataLink = new SerialPortDataLink(new SerialPortExtended(serialPortAddress, 115200));

            // The manager's Id is the device address as a 64-bit number in decimal text.
            this._sensorHubManager = new SensorHubManager(deviceInfo.DeviceAddress.ToInt64().ToString(), dataLink);
            this._sensorHubManager.SensorHubInfoReceived += this.SensorHubInfoReceived;
            this._sensorHubManager.SensorModeChanged += this.SensorModeChanged;

            // The handlers are attached before Connect so hub info raised during the connect is
            // caught; on failure they are removed again.
            var isConnected = await this._sensorHubManager.Connect();
            if (!isConnected)
            {
                this._sensorHubManager.SensorHubInfoReceived -= this.SensorHubInfoReceived;
                this._sensorHubManager.SensorModeChanged -= this.SensorModeChanged;
            }

            return isConnected;
        }

        /// <summary>
        /// Connect to serial device async.
        /// </summary>
        /// <returns>Returns the <see cref="Task"/> object.</returns>
        private async Task<bool> ConnectToSerialDeviceAsync()
        {
            // The port name is the text before the first '-'. Example: "COM3-USB Serial" gives
            // "COM3". The simulated entry gets a simulated port instead of a real one.
            var serialAddress = this.SelectedDevice.Split('-').First();
            var dataLink = new SerialPortDataLink(serialAddress == App.SimulatedHubDevice ? (ICommunicationPort)new Communications.Simulation.CommPortSimulation() : new SerialPortExtended(serialAddress, 115200));

            // The port name doubles as the manager's Id, which the serial scan later looks for in
            // the device list to tell whether the hub is still present.
            this._sensorHubManager = new SensorHubManager(serialAddress, dataLink);
            this._sensorHubManager.SensorHubInfoReceived += this.SensorHubInfoReceived;
            this._sensorHubManager.SensorModeChanged += this.SensorModeChanged;

            var isConnected = await this._sensorHubManager.Connect();
            if (!isConnected)
            {
                this._sensorHubManager.SensorHubInfoReceived -= this.SensorHubInfoReceived;
                this._sensorHubManager.SensorModeChanged -= this.SensorModeChanged;
            }

            return isConnected;
        }

        /// <summary>
        /// Event handler for SensorHubInfoReceived.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="sensorHub">The <see cref="SensorHub"/>.</param>
        private void SensorHubInfoReceived(object sender, SensorHub sensorHub)
        {
            // During shutdown Application.Current can be null, and then the manager is neither
            // handed over nor started.
            if (Application.Current == null)
            {
                return;
            }

            // The handover runs synchronously on the UI thread, so MainViewModel and the
            // subscribers of the published event have the manager before Start is called.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainViewModel.Instance.SensorHubManager = this._sensorHubManager;
                EventAggregator.Instance.PublishEvent(new SensorHubInfoEvent(_sensorHubManager));
            });

            this._sensorHubManager.Start();
        }

        /// <summary>
        /// Event handler for SensorModeChanged.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="modeValues">The <see cref="List{T}"/>mode value to update.</param>
        private void SensorModeChanged(object sender, List<ModeValue> modeValues)
        {
            // Forwards the mode values unchanged through the event aggregator.
            EventAggregator.Instance.PublishEvent(new SensorModeValuesUpdated { ModeValues = modeValues });
        }

        /// <summary>
        /// Event handler for Onevent.
        /// </summary>
        /// <param name="e">The <see cref="AppClosingEvent"/>.</param>
        public void OnEventHandler(AppClosingEvent e)
        {
            // Once the monitor has been cleaned and set to null, later closing events return here.
            if (this._serialPortMonitor == null)
            {
                return;
            }

            // Locks the monitor object itself; the null check is repeated inside the lock because
            // the field may have been cleared between the first check and taking the lock.
            lock (this._serialPortMonitor)
            {
                if (this._serialPortMonitor != null)
                {
                    // Clean runs before the field is cleared, and only once.
                    this._serialPortMonitor.Clean();
                    this._serialPortMonitor = null;
                }
            }
                        
            try
            {
                // Shutdown errors are logged and not rethrown.
                Application.Current.Shutdown();
            }
            catch(Exception ex)
            {
                Logger.err("Closing issue: " + ex.Message + ".");
            }
        }
    }
}
