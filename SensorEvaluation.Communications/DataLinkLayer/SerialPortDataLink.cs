/*
 * Turns events of an ICommunicationPort into packets. Each ASCII text chunk is copied into a
 * 4096-byte buffer and raised at once through PacketReceived as one packet, and each binary chunk
 * is raised through BinaryPacketReceived. Transmit frames payloads with start byte 36 ('$') and
 * stop byte 10 (newline). Connect and Disconnect only open and close the port, and they log
 * failures instead of throwing them.
 */
using System;
using System.IO.Ports;
using SensorEvaluation.Common;

namespace SensorEvaluation.Communications.DataLinkLayer
{
    public class SerialPortDataLink : IDataLink
    {
        public const byte ASCII_PACKAGE_START_BYTE = 36;
        public const byte ASCII_PACKAGE_STOP_BYTE = 10;

        private readonly ICommunicationPort _serialPort;
        /// <summary>
        /// Handed to subscribers and then replaced, so a handler may keep the packet it received.
        /// </summary>
        private Packet _curPacket;
        private readonly object _lockObject = new object();
        private readonly byte[] _unsecuredBytes = new byte[4096];
        private int _unsecuredBytePos;

        public SerialPortDataLink(ICommunicationPort sp)
        {
            _serialPort = sp;
            _serialPort.AsciiDataReceived += SerialPortAsciiDataReceived;
            _serialPort.BinaryDataReceived += SerialPortBinaryDataReceived;

            _curPacket = new Packet();
        }
        public event PacketReceivedEventHandler PacketReceived;
        public event PacketReceivedEventHandler BinaryPacketReceived;

        /**
         * @brief       Event: Serial port hat Daten empfangen. Handelt es sich um einen ASCII-Datenstrom,
         *              werden die Bytes bis zum Erhalt eines Stop-Bits 'zur√ºck'gepuffert und danach das empfangene Frame nach oben weitergemeldet.  
         **/
        private void SerialPortAsciiDataReceived(object sender, Object packet)
        {
            try
            {
                var inputData = (string)packet;
                lock (_lockObject)
                {
                    // Each character is cast to a byte, which keeps only its low eight bits; more
                    // than 4096 characters run past the buffer and end in the catch below.
                    foreach (var c in inputData)
                        _unsecuredBytes[_unsecuredBytePos++] = (byte)c;

                    var recTime = new ReceivedDataTimestamp();
                    recTime.SetReceivedFwTimeStamp(DateTime.Now.ToBinary());

                    _curPacket.StartByte = ASCII_PACKAGE_START_BYTE;
                    // The whole chunk becomes one packet at once and nothing waits for a stop
                    // byte, so a line split over two events arrives as two packets.
                    _curPacket.AddPayload(_unsecuredBytePos, _unsecuredBytes, new ReceivedDataTimestamp());
                    _unsecuredBytePos = 0;

                    // Raised while the lock is held, so a chunk from another thread is buffered
                    // only after every handler returns.
                    PacketReceived?.Invoke(this, _curPacket);
                    _curPacket = new Packet();
                }
            }
            catch (Exception ex)
            {
                Logger.err($"Failed to handle received ascii data via SerialPort. Issue: '{ex.Message}'.");
                // a line longer than the buffer is dropped; the next line starts at the buffer's start
                _unsecuredBytePos = 0;
            }
        }

        /// <summary>
        /// Each binary chunk becomes its own packet with a fresh timestamp, and the port, not this
        /// link, is passed on as the sender.
        /// </summary>
        private void SerialPortBinaryDataReceived(object sender, Object receivedPacket)
        {
            var packet = (byte[])receivedPacket;
            var recTime = new ReceivedDataTimestamp();
            var p = new Packet();
            p.AddPayload(packet.Length, packet, recTime);

            BinaryPacketReceived?.Invoke(sender, p);
        }

        /**
         * @brief       Daten zur√ºck an den brirara-Logger senden 	
         **/
        private readonly Object _tranmitSync = new object();

        /// <summary>
        /// Example: the payload bytes O K become '$', O, K, newline. _tranmitSync keeps two callers
        /// from interleaving their writes on the port.
        /// </summary>
        public void Transmit(IPacket packet)
        {
            var payload = packet.GetBytesOfPayload();
            var ln = payload.Length;
            var transmitOutputBuffer = new byte[ln + 2];
            transmitOutputBuffer[0] = ASCII_PACKAGE_START_BYTE;
            payload.CopyTo(transmitOutputBuffer, 1);
            transmitOutputBuffer[ln + 1] = ASCII_PACKAGE_STOP_BYTE;

            lock (_tranmitSync)
            {
                _serialPort.Write(transmitOutputBuffer);
            }
        }

        /**
         *  @brief      Verbindung zum brirara-Log√ºcher wird ge√∂ffnet wenn dieser noch nicht 'offen' ist
         **/
        public void Connect()
        {
            try
            {
                // A port that is already open is left alone; failures are only logged, so callers
                // must check IsConnected.
                if (!_serialPort.IsOpen) _serialPort.Open();
            }

            catch (Exception ex)
            {
                Logger.err($"Failed to connect via SerialPort. Issue: '{ex.Message}'.");
            }
        }

        /**
         *  @brief      Verbindung zum brirara-Log√ºcher wird geschlossen, wenn zum Disconnecting-Zeitpunkt der brirara-Logger verbunden ist, wird er zurueck gesetzt  
         **/
        public void Disconnect()
        {
            try
            {
                // A missing or already closed port is skipped; errors are logged, not thrown.
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.err($"Failed to disconnect from SerialPort. Issue: '{ex.Message}'.");
            }
        }

        public bool IsConnected()
        {
            return ((_serialPort != null) && _serialPort.IsOpen);
        }

        public void Flush()
        {
            // Does nothing when no port is set.
            _serialPort?.Flush();
        }
    }
}
