/*
 * Carries text packets over a Bluetooth socket. Connect opens the client to one address and
 * service class and starts a background reader thread. Transmit frames each outgoing payload as
 * '$', the payload, then a newline, and the reader undoes that framing and raises PacketReceived
 * once per line. One lock object serializes the socket access of the caller's thread, the reader
 * thread and Disconnect. Disconnect aborts the reader and disposes the client, and the next
 * Connect builds a fresh client.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using System.Collections.Generic;
using SensorEvaluation.Common;
using System.Threading.Tasks;

namespace SensorEvaluation.Communications.DataLinkLayer
{
    /// <summary>
    ///     Implementation of Link layer on Windows via Bluetooth
    ///     Sending and receiving
    /// </summary>
    public class BluetoothDataLink : IDataLink
    {
        /// <summary>
        /// Service class used by the constructor that takes only an address.
        /// </summary>
        private const string UUID_SPP = "{00001101-0000-1000-8000-00805F9B34FB}";
        private static readonly Guid ServiceUuid = new Guid(UUID_SPP);

        private readonly BluetoothAddress _addr;
        private readonly Guid _serviceClass;
        private Thread _readerThread;
        private BluetoothClient _client;
        private BluetoothEndPoint _endPoint;

        public event PacketReceivedEventHandler PacketReceived;

        /// <summary>
        ///     Constructor
        /// </summary>
        public BluetoothDataLink(BluetoothAddress addr)
        {
            _addr = addr;
            _serviceClass = ServiceUuid;
            _client = new BluetoothClient();
        }

        /// <summary>
        ///     Constructor for the custom service.
        /// </summary>
        public BluetoothDataLink(BluetoothAddress addr, Guid serviceClass)
        {
            _addr = addr;
            _serviceClass = serviceClass;
            _client = new BluetoothClient();
        }

        /// <summary>
        /// Sets no address and no client; Connect creates a client when it finds none.
        /// </summary>
        public BluetoothDataLink()
        {
            _ = BinaryPacketReceived;
        }


        public event PacketReceivedEventHandler BinaryPacketReceived;

        /// <summary>
        /// Probes the Bluetooth stack by creating and disposing a client, then reports whether at
        /// least one radio is present. A platform without Bluetooth is logged at debug level and
        /// any other failure as a warning; both give false.
        /// </summary>
        public static bool IsBluetoothSupported()
        {
            try
            {
                new BluetoothClient().Dispose();
                return BluetoothRadio.AllRadios.Any();
            }
            catch(PlatformNotSupportedException ex)
            {
                Logger.debg(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.warn($"Check bluetooth ability. Issue: '{ex.Message}'.");
            }

            return false;
        }

        /// <summary>
        /// Runs the blocking device inquiry on the thread pool; the using block disposes the client
        /// only after the awaited result has arrived.
        /// </summary>
        public static async Task<BluetoothDeviceInfo[]> DiscoverAsync()
        {
            using (var cli = new BluetoothClient())
                return await Task.Run(() => cli.DiscoverDevicesInRange());
        }

        public void Connect()
        {
            try
            {
                // The lock keeps the reader thread and Transmit off the client while it is created
                // or connected.
                lock (_locker)
                {
                    // Setup the end point.
                    _endPoint = new BluetoothEndPoint(_addr, _serviceClass);

                    // Prepare the client.
                    if (_client == null)
                        _client = new BluetoothClient();

                    // Check for already established connection.
                    if (IsConnected())
                        return;

                    // Connect.
                    _client.Connect(_endPoint);

                    // Initialize new thread for reading.
                    _readerThread = new Thread(ReaderThread) { IsBackground = true };
                    // Reached only for a fresh connection, so calling Connect while already
                    // connected starts no second reader; as a background thread, the reader does
                    // not keep the process alive.
                    _readerThread.Start();
                }
            }
            catch (SocketException ex)
            {
                // Socket failures are logged and then rethrown, so the caller still sees that the
                // connect failed.
                Logger.err($"Failed to connect via Bluethooth. Issue: '{ex.Message}'.");
                throw;
            }
        }

        /// <summary>
        /// Loops until an exception ends it: it waits for data, receives up to 128 bytes, drops '$'
        /// bytes and collects the other bytes until a newline, which raises PacketReceived and
        /// starts a new line. The queue outlives each Receive, so a line split over two reads is
        /// joined: the bytes $ A B newline $ C, followed by D newline, give the packets AB and CD.
        /// </summary>
        private void ReaderThread()
        {
            try
            {
                Queue<byte> receivedBytes = new Queue<byte>();

                while (true)
                {
                    // Sleep while waiting for some data.
                    int avail;
                    lock (_locker)
                    {
                        avail = _client.Client.Available;
                    }
                    // Polling with a 10 ms sleep instead of blocking in Receive keeps the lock
                    // free between checks, so Transmit can send in the meantime.
                    while (avail == 0)
                    {
                        Thread.Sleep(10);
                        lock (_locker)
                        {
                            avail = _client.Client.Available;
                        }
                    }

                    // Read it.
                    var readBuffer = new byte[128];
                    int ln;
                    lock (_locker)
                    {
                        // Receive runs under the lock, so Disconnect cannot dispose the client in
                        // the middle of a read.
                        ln = _client.Client.Receive(readBuffer);
                    }

                    // Check it.
                    for (var i = 0; i < ln; i++)
                    {
                        var c = readBuffer[i];

                        // Check for message end.
                        if ((char)c == '\n')
                        {
                            // Process received rebuffered packet and clear data buffer.
                            if (PacketReceived != null)
                            {
                                // Raised on the reader thread; no further bytes are read until
                                // every handler returns.
                                PacketReceived(this, new Packet(receivedBytes.Count, receivedBytes.ToArray()));
                            }
                            receivedBytes.Clear();

                            continue;
                        }

                        // Check for start byte.
                        if ((char)c == '$')
                        {
                            // A '$' is dropped wherever it occurs in the line, not only at its
                            // start.
                            continue;
                        }
                        else
                        // Rebuffer received byte.
                        {
                            receivedBytes.Enqueue(c);
                        }
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                // Disconnect's Abort ends the loop here; any other exception is logged in the next
                // branch and also ends the reader.
                Logger.err($"Thread aborted during Bluetooth reading. Issue: '{ex.Message}'.");
            }
            catch (Exception ex)
            {
                Logger.err($"Failed to read via Bluetooth. Issue: '{ex.Message}'.");
            }
        }

        public void Disconnect()
        {
            lock (_locker)
            {
                try
                {
                    // Check for already established connection, or one the remote side dropped (its reader was started).
                    if (_client == null)
                        return;
                    // When the client exists but is neither connected nor has a reader, there is
                    // nothing to stop.
                    if (!IsConnected() && _readerThread == null)
                        return;

                    // Disconnect, but don't kit the device!
                    _readerThread.Abort();
                    // Disposing happens after the reader is aborted and while the lock is held.
                    _client.Dispose();
                    // Setting the client to null makes the next Connect create a new one instead
                    // of reusing the disposed client.
                    _client = null;
                }
                catch (Exception ex)
                {
                    Logger.err($"Failed to disconnect Bluetooth. Issue: '{ex.Message}'.");
                    throw;
                }
}
        }
        private readonly object _locker = new object();

        /// <summary>
        /// False before any client exists and after Disconnect; otherwise the client's own
        /// Connected flag.
        /// </summary>
        public bool IsConnected()
        {
            if (_client == null)
                return false;

            return _client.Connected;
        }

        public void Transmit(IPacket data)
        {
            try
            {
                // Add frame start and end byte, because we are ASCII. 
                var payload = data.GetBytesOfPayload();
                // Example: the payload bytes A B become the four bytes '$', A, B, newline, which
                // is the framing the reader strips.
                var buffer = new byte[payload.Length + 2];
                buffer[0] = (byte)'$';
                buffer[buffer.Length - 1] = (byte)'\n';

                payload.CopyTo(buffer, 1);

                // Send it.
                lock (_locker)
                {
                    // Locked so the send cannot interleave with the reader's Receive or with
                    // Disconnect.
                    _client.Client.Send(buffer);
                }
            }
            catch (SocketException ex)
            {
                Logger.err($"Failed to transmit via Bluetooth. Issue: '{ex.Message}'.");
                throw ex;
            }
            catch (NullReferenceException ex)
            {
                // Reached when Transmit runs with no client, before Connect or after Disconnect,
                // or with a packet whose payload is null.
                Logger.err($"NULL pointer in Bluetooth transmiting. Issue: '{ex.Message}'.");
                throw;
            }
        }

        /// <summary>
        /// Transmit keeps no buffer of its own, so there is nothing to do here.
        /// </summary>
        public void Flush()
        {
        }
    }
}
