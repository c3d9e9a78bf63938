/*
 * Finds serial ports that belong to devices with a given vendor ID and product ID. Update searches
 * the machine's device registry for matching device instances and their port names, then keeps
 * only the ports that the system lists right now. GetConnectedDevices turns that result into
 * display strings. IsDriverInstallationRequired separately asks WMI about devices with this vendor
 * ID that report a configuration error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.IO.Ports;
using Microsoft.Win32;

namespace SensorEvaluation.Communications.Helper
{
    public class BriraraDevices
    {
        private readonly string _ifxvid;
        private readonly string _ifxpid;
        /// <summary>
        /// Maps port name to friendly name for registry matches whose port is present now.
        /// </summary>
        private readonly Dictionary<string, string> _listOfConnectedDevices;
        /// <summary>
        /// Maps port name to friendly name for every registry match.
        /// </summary>
        private Dictionary<string, string> _listOfBriraraDevicePorts;
        private string queryDeviceString;

        public BriraraDevices(string vid, string pid)
        {
            _ifxvid = vid;
            _ifxpid = pid;
            _listOfBriraraDevicePorts = new Dictionary<string, string>();
            _listOfConnectedDevices = new Dictionary<string, string>();

            queryDeviceString = "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 " +
                "AND Caption LIKE 'Communications Port (COM%' " +
                "OR Caption LIKE 'USB Serial Port (COM%' " +
                "OR Caption LIKE 'Standard Serial over Bluetooth link (COM%' AND";

            var temp = string.Empty;
            // The vendor ID filter is added to the query text only when a vendor ID is given.
            if (!string.IsNullOrEmpty(_ifxvid))
                temp = string.Format(" PNPDeviceID LIKE '%&{0}%'", _ifxvid);

            queryDeviceString += temp;
        }

        /// <summary>
        /// Walks three registry levels under Enum: each enumerator, each device key whose name
        /// starts with VID_ and the vendor ID, then any one character, then PID_ and the product ID
        /// (ignoring case), and each instance of such a device. An instance counts when its Device
        /// Parameters subkey has a PortName and the instance has a FriendlyName. Example: with
        /// vendor ID 1234 and product ID 5678, the keys VID_1234&amp;PID_5678 and
        /// VID_1234&amp;PID_5678&amp;MI_00 both match as prefixes.
        /// </summary>
        private Dictionary<string, string> PolulateComPorts()
        {
            var pattern = $@"^VID_{_ifxvid}.PID_{_ifxpid}";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
            var comPortNames = new Dictionary<string, string>();

            RegistryKey rootRegistry = Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Enum");
            IEnumerable<string> subKeyNames = rootRegistry?.GetSubKeyNames();
            foreach (string s in subKeyNames ?? Enumerable.Empty<string>())
            {
                RegistryKey subRegistry = rootRegistry?.OpenSubKey(s);
                // subKeyNames is reused at every level; each foreach already holds its own
                // enumerator, so reassigning the variable does not disturb the outer loops.
                subKeyNames = subRegistry?.GetSubKeyNames();
                foreach (string i in subKeyNames ?? Enumerable.Empty<string>())
                {
                    if (regex.Match(i).Success)
                    {
                        var _subRegistry = subRegistry?.OpenSubKey(i);
                        subKeyNames = _subRegistry?.GetSubKeyNames();
                        foreach (string o in subKeyNames ?? Enumerable.Empty<string>())
                        {
                            RegistryKey subsubRegistry = _subRegistry?.OpenSubKey(o);
                            RegistryKey param = subsubRegistry?.OpenSubKey("Device Parameters");
                            if (param?.GetValue("PortName") != null && subsubRegistry.GetValue("FriendlyName") != null)
                            {
                                // two device instances can record the same port name: one entry per port
                                comPortNames[param.GetValue("PortName").ToString()] = subsubRegistry.GetValue("FriendlyName").ToString();
                            }
                            // Each key is disposed as soon as its level is done, and keys that
                            // were missing are skipped through the null-conditional calls.
                            param?.Dispose();
                            subsubRegistry?.Dispose();
                        }
                        _subRegistry?.Dispose();
                    }
                }
                subRegistry?.Dispose();
            }
            rootRegistry?.Dispose();
            return comPortNames;
        }

        /// <summary>
        /// Rebuilds both maps from scratch on every call; with no registry match, the connected map
        /// stays empty.
        /// </summary>
        public void Update()
        {
            _listOfBriraraDevicePorts?.Clear();

            _listOfConnectedDevices.Clear();
            if ((_listOfBriraraDevicePorts = PolulateComPorts()).Count == 0) return;

            var serialComs = SerialPort.GetPortNames();
            foreach (var connectedComport in serialComs)
            {
                // FirstOrDefault yields a default pair with a null Key when the port is not a
                // registry match, and the next check filters that pair out.
                var comport = _listOfBriraraDevicePorts
                    .FirstOrDefault(p => p.Key == connectedComport);

                if (comport.Key != null)
                    _listOfConnectedDevices.Add(comport.Key, comport.Value);
            }
        }

        public List<string> GetConnectedDevices()
        {
            // Example: COM3 with the friendly name "USB Serial Port (COM3)" becomes "COM3 - USB
            // Serial Port (COM3)".
            return _listOfConnectedDevices.Select(v => v.Key + " - " + v.Value).ToList();
        }

        [Obsolete]
        public BRIRARA_Dev_Install_Enum IsDriverInstallationRequired()
        {
            if (string.IsNullOrEmpty(_ifxvid)) return BRIRARA_Dev_Install_Enum.BRIRARA_INSTALL_NOT_APPLICABLE;

            // Lists only devices with a non-zero configuration error code. The first one whose
            // PNPDeviceID contains the vendor ID (ignoring case) and whose error code text
            // contains 28 returns INSTALL_REQ; if none does, or the query fails, the result is
            // DEV_NOT_FOUND.
            var mos = new ManagementObjectSearcher(new SelectQuery("SELECT * FROM Win32_PnPEntity WHERE Not ConfigManagerErrorCode = 0"));
            ManagementObjectCollection moc = null;

            try
            {
                foreach (ManagementObject mo in moc = mos.Get())
                {
                    // A device that lacks a property fails only its own check, and the loop goes
                    // on.
                    try
                    {
                        if ((mo.GetPropertyValue("PNPDeviceID").ToString().ToLower()).Contains(_ifxvid.ToLower()) &&
                            (mo.GetPropertyValue("ConfigManagerErrorCode")).ToString().Contains("28"))
                            return BRIRARA_Dev_Install_Enum.BRIRARA_INSTALL_REQ;
                    }
                    catch (Exception ex)
                    {
                        Common.Logger.info("Error in IsDriverInstallationRequired: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Logger.info("Error in IsDriverInstallationRequired: " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early return from inside the loop.
                moc?.Dispose();
                mos.Dispose();
            }
            return BRIRARA_Dev_Install_Enum.BRIRARA_INSTALL_DEV_NOT_FOUND;
        }
    }
}
