// Stand-in for 32feet (InTheHand.Net), the Bluetooth library, which the package registry does not serve here.
// Written from this project's callers (BluetoothDataLink, ConnectorViewModel) only. This machine has no radio:
// there are no radios, discovery finds no device and Connect fails as it does without a radio.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly long _value;

        public BluetoothAddress(long value)
        {
            _value = value;
        }

        public long ToInt64() => _value;

        public override string ToString() => _value.ToString("X12");
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothRadio
    {
        public static IReadOnlyList<BluetoothRadio> AllRadios { get; } = new BluetoothRadio[0];
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public string DeviceName { get; set; }

        public BluetoothAddress DeviceAddress { get; set; }
    }

    public class BluetoothClient : IDisposable
    {
        /// <summary>
        /// No socket: no connection is ever made.
        /// </summary>
        public Socket Client => null;

        public bool Connected => false;

        public void Connect(BluetoothEndPoint endPoint)
        {
            // Without a radio no connection can be made.
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public BluetoothDeviceInfo[] DiscoverDevicesInRange() => new BluetoothDeviceInfo[0];

        public void Dispose()
        {
        }
    }
}
