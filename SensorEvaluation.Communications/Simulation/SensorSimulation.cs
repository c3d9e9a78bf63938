/*
 * Simulates one sensor channel that emits random readings on a timer between Start and Stop. A
 * scalar simulation draws a value uniformly between its range limits and raises SensorDataReceived
 * with the shared TimeStampGenerator's time. One built with a BinaryDescriptor raises
 * SensorBinaryDataReceived with a package of random samples instead. Modes are stored per command,
 * and setting the datarate mode changes the timer interval. A static lock makes the timer
 * callbacks of all instances run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.Communications.Simulation
{
    public class SensorSimulation
    {
        private static readonly object LockObj = new object();
        /// <summary>
        /// Readings per second until a datarate mode is set, so the timer starts at 1000 / 10 = 100
        /// ms.
        /// </summary>
        private const double DEFAULT_DATA_RATE = 10;

        private readonly double _valueMin;
        private readonly double _valueMax;
        private readonly Random _random;
        private readonly TimeStampGenerator _timeStamp;
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();
        private readonly bool _isBinary;
        private readonly BinaryDescriptor _binDescriptor;
        private readonly List<Mode> _modes;
        private double _dataRate = DEFAULT_DATA_RATE;

        public event SensorDataReceivedHandler SensorDataReceived;
        public event SensorBinaryDataReceivedHandler SensorBinaryDataReceived;

        public SensorSimulation(string id, DataDescriptor dataDescriptor, double valueRangeMin, double valueRangeMax,
            BinaryDescriptor binDescriptor = null)
        {
            Id = id;
            DataDescriptor = dataDescriptor;
            this._timer.Interval = 1000 / this._dataRate;
            this._timer.Elapsed += this.TimerElapsed;
            this._valueMin = valueRangeMin;
            this._valueMax = valueRangeMax;
            this._timeStamp = TimeStampGenerator.Instance;
            // Seeding from a fresh Guid keeps simulations created at the same instant from
            // producing identical sequences.
            this._random = new Random(Guid.NewGuid().GetHashCode());
            this._modes = new List<Mode>();
            if (binDescriptor != null)
            {
                this._isBinary = true;
                this._binDescriptor = binDescriptor;
            }
        }

        /// <summary>
        /// The range is the full unsigned span of the bit depth, e.g. 0 to 16777215 for 24 bits;
        /// for 32 bits it is signed, and Next never returns int.MaxValue.
        /// </summary>
        private int GetBinaryValue()
        {
            var binVal = 0;
            if (this._binDescriptor == null)
            {
                return binVal;
            }
            switch (this._binDescriptor.BitDepth)
            {
                case  BitDepth.DEPTH_8BIT:
                    binVal = this._random.Next(0, 256);
                    break;
                case  BitDepth.DEPTH_16BIT:
                    binVal = this._random.Next(0, 65536);
                    break;
                case  BitDepth.DEPTH_24BIT:
                    binVal = this._random.Next(0, 16777216);
                    break;
                case  BitDepth.DEPTH_32BIT:
                    binVal = this._random.Next(int.MinValue, int.MaxValue);
                    break;
                default:
                    break;
            }
            return binVal;
        }

        private byte[] CreateBinaryPackage()
        {
            if (this._binDescriptor == null)
            {
                return null;
            }
            var package = new byte[this._binDescriptor.PackageSize];
            // With the audio board's 1024-byte package and 4-byte chunks this is 256 values.
            var entries = this._binDescriptor.PackageSize/this._binDescriptor.ChunkSize;
            var values = new int[entries];
            // Each value takes the bytes of its bit depth in its own chunk, the chunk's top bytes when left aligned
            var valueSize = (int)this._binDescriptor.BitDepth / 8;
            var offset = this._binDescriptor.Alignment == BinaryAlignment.LEFT_ALIGNED ? this._binDescriptor.ChunkSize - valueSize : 0;
            for(var i = 0; i < entries; i++)
            {
                values[i] = this.GetBinaryValue();
                // BlockCopy takes the int's first valueSize bytes in memory order, which are the
                // low-order bytes on a little-endian machine. For 3-byte values left aligned in
                // 4-byte chunks, value i fills bytes 4i+1 to 4i+3 and byte 4i stays zero.
                Buffer.BlockCopy(values, i * sizeof(int), package, i * this._binDescriptor.ChunkSize + offset, valueSize);
            }
            return package;

        }

        /// <summary>
        /// A command that is already present keeps its first Mode, and later ones are ignored.
        /// </summary>
        public void AddMode(Mode mode)
        {
            foreach (var m in this._modes)
            {
                if (m.Command.Equals(mode.Command))
                {
                    return;
                }
            }
            this._modes.Add(mode);
        }

        public void SetMode(string modeId, string value)
        {
            foreach (var m in this._modes)
            {
                if (m.Command.Equals(modeId))
                {
                    m.CurrentValue = value;
                    // AllowDecimalPoint accepts "2" or "2.5" but no sign, so "2.5" gives a 400 ms
                    // interval.
                    if (m.Command.Equals("datarate") && Double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var dataRate))
                    {
                        DataRate = dataRate;
                    }
                }
            }
        }

        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (LockObj)
            {
                if (this._isBinary)
                {
                    FireBinarySensorDataReceived(CreateBinaryPackage());
                }
                else
                {
                    FireSensorDataRecevied(NextValue());
                }
            }
        }

        public void Start()
        {
            // All simulations share one stopwatch. Starting it again while it runs changes
            // nothing, and Stop leaves it running, so timestamps keep rising across stops.
            this._timeStamp.Start();
            this._timer.Start();
        }

        public void Stop()
        {
            this._timer.Stop();
        }

        private void FireSensorDataRecevied(double value)
        {
            this.SensorDataReceived?.Invoke(this, new SensorData<double>(Id, DataDescriptor.Id, value, this._timeStamp.TimeStamp, DateTime.UtcNow.ToFileTimeUtc()));
        }

        private void FireBinarySensorDataReceived(byte[] data)
        {
            this.SensorBinaryDataReceived?.Invoke(this, data);
        }

        private double DataRate
        {
            set
            {
                // Zero or negative rates are ignored, because the timer rejects an interval that
                // is not positive.
                if (value <= 0)
                {
                    return;
                }
                this._dataRate = value;
                this._timer.Interval = 1000 / this._dataRate;
            }
        }

        private double NextValue()
        {
            var next = this._random.NextDouble();
            return this._valueMin + next*(this._valueMax - this._valueMin);
        }

        public string Id { get; }
        public DataDescriptor DataDescriptor { get; }

        /// <summary>
        /// A new list on each call, but it holds the same Mode objects, so changes to a returned
        /// mode reach this sensor.
        /// </summary>
        public IEnumerable<Mode> Modes => new List<Mode>(this._modes);
    }
}
