/*
 * Watches for USB devices with one fixed vendor and product ID being added or removed, and lists
 * serial ports. The constructor starts two WMI event watchers and, in the background, caches the
 * Win32_SerialPort objects in a static field that GetSerialPortAddressForDeviceId searches.
 * GetAvailableSerialPortsAsync returns either every port name or the matching devices found by
 * BriraraDevices, and it stores that list so PortsChanged can pass it along. Clean unhooks and
 * stops the watchers.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using SensorEvaluation.Common;

namespace SensorEvaluation.Communications.Helper
{
    /// <summary>
    /// Event data for PortsChanged: Content carries a list of port strings, and Event says whether
    /// the device arrived or left.
    /// </summary>
    public class Message : EventArgs
    {
        public Object Content { get; set; }
        public UsbEventType Event { get; set; }
    }

    public class SerialPortMonitor
    {
        public delegate void ComportChangedDelegate(object sender, Message args);

        public event ComportChangedDelegate PortsChanged;

        /// <summary>
        /// Holds the list last returned by GetAvailableSerialPortsAsync and stays empty until that
        /// method is first called.
        /// </summary>
        private List<string> _availableComports = new List<string>();
        private bool _isStarted = false;
        private ManagementEventWatcher _arrival;
        private ManagementEventWatcher _removal;
        /// <summary>
        /// Kept so Clean can remove exactly the delegates that were added.
        /// </summary>
        private EventArrivedEventHandler _arrHandler;
        private EventArrivedEventHandler _remHandler;

        public SerialPortMonitor()
        {
            try
            {
                _availableComports = new List<string>();
                MonitorDeviceChanges();
                // The query runs on the thread pool, and its result fills the static cache when it
                // finishes, so later lookups can skip the query.
                Task<ManagementObjectCollection> serialPortDevicesTask = GetAllSerialPortDevices();
                serialPortDevicesTask.GetAwaiter().OnCompleted(() =>
                        {
                            _managementObjectCollection = serialPortDevicesTask.Result;
                        }
                );
            }
            catch (ManagementException ex)
            {
                Logger.err($"Failed to create serial port monitor. Issue: '{ex.Message}'.");
            }
        }
        public void Clean()
        {
            // Does nothing unless the watchers are running; nothing in this class starts them
            // again, so device events stop for good.
            if (!_isStarted) return;

            _arrival.EventArrived -= _arrHandler;
            _removal.EventArrived -= _remHandler;
            _arrival.Stop();
            _removal.Stop();
            _isStarted = false;
        }

        private void MonitorDeviceChanges()
        {
            try
            {
                if (_isStarted) return;

                // WITHIN 2 makes WMI check every two seconds for created and deleted PnP entities,
                // and only device IDs that contain the fixed vendor and product pattern match.
                var deviceArrivalQuery = "SELECT * FROM __InstanceCreationEvent WITHIN 2 " +
                                         "WHERE TargetInstance ISA 'Win32_PnPEntity' AND " +
                                             "TargetInstance.DeviceId LIKE '%VID_058B&PID_0058%'";

                var deviceRemovalQuery = "SELECT * FROM __InstanceDeletionEvent WITHIN 2 " +
                                         "WHERE TargetInstance ISA 'Win32_PnPEntity' AND " +
                                             "TargetInstance.DeviceId LIKE '%VID_058B&PID_0058%'";

                _arrival = new ManagementEventWatcher(deviceArrivalQuery);
                _removal = new ManagementEventWatcher(deviceRemovalQuery);
                _arrival.EventArrived += _arrHandler =
                new EventArrivedEventHandler((sender, args) =>
                {
                    RaisePortsChangedIfNecessary(UsbEventType.USB_Insertion, args);
                });

                _removal.EventArrived += _remHandler = new EventArrivedEventHandler((sender, args) =>
                {
                    RaisePortsChangedIfNecessary(UsbEventType.USB_Removal, args);
                });

                _arrival.Start();
                _removal.Start();
                // Set only after both watchers have started, so a failure partway through leaves
                // Clean doing nothing.
                _isStarted = true;
            }
            catch (ManagementException ex)
            {
                Logger.err($"Failed to query devices via DeviceMonitor. Issue: '{ex.Message}'.");
            }
        }

        public async Task<List<string>> GetAvailableSerialPortsAsync(bool listAllComPorts)
        {
            // each call fills its own list: overlapping calls and readers of an earlier list see no partial list
            var availableComports = new List<string>();
            await
                Task.Factory.StartNew(()=> 
                {
                    // When true, the result is bare names such as COM3; when false, it holds only
                    // matching devices, formatted as "COM3 - friendly name".
                    if (listAllComPorts)
                    {
                        availableComports.AddRange(System.IO.Ports.SerialPort.GetPortNames());
                        return;
                    }

                    var comport = new BriraraDevices("058B", "0058");
                    comport.Update();
                    foreach (var port in comport.GetConnectedDevices())
                    {
                        availableComports.Add(port);
                    }
                });

            // The list is also stored so that later PortsChanged events carry it.
            return _availableComports = availableComports;
        }

        /// <summary>
        /// Runs the blocking WMI query on the thread pool and returns the collection without
        /// disposing it, because the static cache keeps using it.
        /// </summary>
        static async Task<ManagementObjectCollection> GetAllSerialPortDevices()
        {
            return await
                Task.Factory.StartNew(() =>
                {
                    ManagementObjectSearcher serialPortSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_SerialPort"));
                    return serialPortSearcher.Get();
                });
        }

        /*
         * @brief   Return the port number contained in the PNPdeviceID
         *          Example: "USB\\VID_058B&PID_0058\\03.0625.15" -> DeviceID: COM2
         */
        static ManagementObjectCollection _managementObjectCollection = null;
        public async static Task<string> GetSerialPortAddressForDeviceId(String deviceId)
        {
            // Get the serial port devices if this is the first tiem
            if (_managementObjectCollection == null)
                _managementObjectCollection = await GetAllSerialPortDevices();
            
            // Matches with a case-insensitive substring test on PNPDeviceID and returns the first
            // hit's DeviceID, or an empty string when nothing matches; each device inspected is
            // logged.
            return await
                Task.Factory.StartNew(() =>
                {
                    foreach (ManagementObject d in _managementObjectCollection)
                    {
                        var portNumber = d.GetPropertyValue("DeviceID");
                        var id = d.GetPropertyValue("PNPDeviceID");
                        Logger.info("DeviceID:    " + portNumber + ".");
                        Logger.info("PNPDeviceID: " + id + ". ");
                        if (id.ToString().ToUpper().Contains(deviceId.ToUpper()))
                        {
                            return portNumber.ToString();
                        }
                    }
                    return string.Empty;
                });
        }

        /// <summary>
        /// Checks that the device ID starts with the USB prefix and the fixed IDs; any other ID, or
        /// a missing property, is logged as an error and raises no event.
        /// </summary>
        private void RaisePortsChangedIfNecessary(UsbEventType eventType, EventArrivedEventArgs e)
        {
            try
            {
                if (!((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties["DeviceID"].Value.ToString().StartsWith("USB\\VID_058B&PID_0058\\"))
                    throw new Exception("TargetInstance or DeviceID not found");
            }
            catch (Exception ex)
            {
                Logger.err($"Error processing USB event. Message: {ex.Message}");
                return;
            }
            // Content is the list stored by the last GetAvailableSerialPortsAsync call, not a scan
            // taken for this event.
            var arArgs = new Message
            {
                Event = eventType,
                Content = _availableComports
            };
            // Example: USB_Insertion is logged as "USB Insertion detected".
            var eType = eventType.ToString().Replace('_', ' ');

            Logger.info($"{eType} detected");

            // Raised on the WMI watcher's thread, not on the thread that created the monitor.
            PortsChanged?.Invoke(this, arArgs);
        }
    }
}
