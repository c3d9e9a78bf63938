/*
 * Wraps a byte payload with a seven-byte header for the data links. The receiving links build
 * packets from raw bytes or fill them through AddPayload, and the sending links read the payload
 * back through GetBytesOfPayload. Apart from StartByte, every header field is only ever set to
 * zero by the constructors, so GetBytes emits a zero header except for the start byte.
 */
using System;
using System.Text;
using SensorEvaluation.Common;

namespace SensorEvaluation.Communications.DataLinkLayer
{
    public class Packet : IPacket
    {
        private const int HEADER_LENGTH = 7;
        private byte[] _payload;

        public ReceivedDataTimestamp ReceivedTimeStamp;

        public byte StartByte { private get; set; }
        public byte Source { get; }
        public byte Destination { get; }
        private byte Frame { get; }
        private byte Length { get; }
        private int Checksum { get; }
        private static int PayloadChecksum => 0;

        public Packet()
        {
            StartByte = 0;
            Source = 0;
            Destination = 0;
            Frame = 0;
            Length = 0;
            Checksum = 0;
        }

        /// <summary>
        /// An empty string leaves the payload null. The text is ASCII-encoded, so characters
        /// outside that range become '?'; this is the only constructor that sets a timestamp.
        /// </summary>
        public Packet(string pload) : this()
        {
            if (pload != string.Empty)
                _payload = Encoding.ASCII.GetBytes(pload);

            ReceivedTimeStamp = new ReceivedDataTimestamp();
        }

        /// <summary>
        /// Copies only the first ln bytes, so ln must not exceed pload.Length; a null array or a
        /// non-positive ln leaves the payload null.
        /// </summary>
        public Packet(int ln, byte[] pload) : this()
        {
            if ((pload != null) && (0 < ln))
            {
                _payload = new byte[ln];
                Buffer.BlockCopy(pload, 0, _payload, 0, ln);
            }
        }

        /// <summary>
        /// Replaces any earlier payload and timestamp; a cnt of zero leaves the payload null.
        /// </summary>
        public void AddPayload(int cnt, byte[] pload, ReceivedDataTimestamp receivedTimeStamp)
        {
            ReceivedTimeStamp = receivedTimeStamp;
            _payload = null;
            if ((0 < cnt) && (pload != null))
            {
                _payload = new byte[cnt];
                Buffer.BlockCopy(pload, 0, _payload, 0, cnt);
            }
        }

        public override string ToString()
        {
            var sPload = _payload == null ? "" : Encoding.ASCII.GetString(_payload);

            return string.Format("{0} , {1} , {2} , {3} , {4} , {5} , {6} , {7}",
                StartByte, Source, Destination, Frame, Length, Checksum, sPload, PayloadChecksum);
        }

        public byte[] GetBytes()
        {
            // 5[Byte] = 1(start) + 1(source) + 1(destination) + 1(prot) + 1(length)
            // 2[Byte] = ([0-255]+[0-255]) dem of [0-255]
            var lnPload = _payload?.Length ?? 0;

            var packet = new byte[HEADER_LENGTH + lnPload];

            packet[0] = StartByte;
            packet[1] = Source;
            packet[2] = Destination;
            packet[3] = Frame;
            packet[4] = Length;
            // The checksum is stored high byte first: 0x1234 gives 0x12, then 0x34.
            packet[5] = (byte)(Checksum >> 8);
            packet[6] = (byte)((Checksum) & 0xFF);
            if ((_payload != null) && (0 < lnPload))
                Buffer.BlockCopy(_payload, 0, packet, HEADER_LENGTH, _payload.Length);

            return packet;
        }

        /// <summary>
        /// Returns the internal array itself, or null when there is no payload, so writing to it
        /// changes the packet.
        /// </summary>
        public byte[] GetBytesOfPayload()
        {
            return _payload;
        }
    }
}
