/*
 * Stands in for a serial sensor hub, answering text commands and streaming simulated readings
 * through the same ICommunicationPort events as a real port. Write strips the frame characters
 * from a command, queues it and signals a wait handle. The consumer thread that Open starts takes
 * all queued commands at once, and Interpret turns each one into a reply raised through
 * AsciiDataReceived. The constructor builds SensorSimulation objects whose timer events are
 * forwarded as text lines or binary packages. Modes live on the simulations, while settings and
 * register values are kept only in this instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.Communications.Simulation
{
    public class CommPortSimulation : ICommunicationPort
    {
        /// <summary>
        /// Guards _messages and the wait handle's reset, which Write and the consumer thread share.
        /// </summary>
        private readonly object _lockObject = new object();

        private Thread _consumerThread;
        /// <summary>
        /// Manual reset: it stays set until the consumer resets it after taking the queue, so a
        /// command written while replies are being raised is seen on the next WaitOne.
        /// </summary>
        private readonly EventWaitHandle _waitHandle;
        private readonly Queue<string> _messages = new Queue<string>();

        /// <summary>
        /// Several entries can share one id, because each simulated pressure sensor is three
        /// simulations, one per data descriptor.
        /// </summary>
        private readonly List<SensorSimulation> _fakeSensors = new List<SensorSimulation>();
        /// <summary>
        /// In this class, only get_settings and set_setting read or change this list.
        /// </summary>
        private readonly List<Setting> _settings = new List<Setting>
        {
            new Setting { Name = "Sample Period", Command = "period", Unit = "ms", Min = 1, Max = 1000, Value = 100 }
        };
        /// <summary>
        /// Keyed by "sid;addr"; an address never written reads back as 0.
        /// </summary>
        private readonly Dictionary<string, int> _registerValues = new Dictionary<string, int>();

        /// <summary>
        /// With numberOfSensors = 2 this makes seven simulations with ids 1, 1, 1, 2, 2, 2 and 5,
        /// then attaches modes by id and subscribes to each simulation's events.
        /// </summary>
        public CommPortSimulation(int numberOfSensors = 1)
        {
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            var dds = new[]
            {
                new DataDescriptor("p", "Pressure", "d", "mBar"),
                new DataDescriptor("t", "Temperature", "d", "degC"),
                new DataDescriptor("a", "Altitude", "d", "m")
            };

            for (var i = 1; i < numberOfSensors + 1; i++)
            {
                this._fakeSensors.Add(new SensorSimulation(i.ToString(), dds[0], 905, 906));
                this._fakeSensors.Add(new SensorSimulation(i.ToString(), dds[1], 20, 25));
                this._fakeSensors.Add(new SensorSimulation(i.ToString(), dds[2], 900, 910));
            }
            // The audio board is sensor 5, the first sensor of the second port.
            this._fakeSensors.Add(new SensorSimulation("5", new DataDescriptor("s", "Sound", "d", ""), 0, 100,
                new BinaryDescriptor(BitDepth.DEPTH_24BIT, 4, 1024, BinaryAlignment.LEFT_ALIGNED)));

            var pressureIds = Enumerable.Range(1, numberOfSensors).Select(i => i.ToString()).ToArray();
            // Data rate goes to the pressure sensors and to the audio board, while the two
            // measurement-rate modes go only to pressure ids.
            this.AddMode("Data Rate", "datarate", "Hz", "1", new[] { "1", "2", "3" }, pressureIds.Concat(new[] { "5" }).ToArray());
            this.AddMode("Pressure Measurement Rate", "prs_mr", "Hz", "10", new[] { "1", "2", "5", "10", "25", "50" }, pressureIds);
            this.AddMode("Temperature Measurement Rate", "temp_mr", "Hz", "10", new[] { "1", "2", "5", "10" }, pressureIds);
            // Audio board: gains are "value,microphone", the mixer "channel,microphone,value"; mixval lists the right
            // mixer, left mixer, analog and digital gains of the 4 microphones (stereo on the first board).
            this.AddMode("Digital Gain", "dgain", "", "40,0", new string[0], "5");
            this.AddMode("Analog Gain", "again", "", "0,0", new string[0], "5");
            this.AddMode("Mixer", "mix", "", "1,0,1048576", new string[0], "5");
            this.AddMode("Mixer Values", "mixval", "", "0,1048576,0,0,1048576,0,0,0,0,0,0,0,40,40,40,40", new string[0], "5");

            // Readings arrive on each simulation's timer thread, not on the consumer thread.
            foreach (var s in this._fakeSensors)
            {
                s.SensorDataReceived += this.SensorDataReceived;
                s.SensorBinaryDataReceived += this.SensorBinaryDataReceived;
            }
        }

        private void SensorBinaryDataReceived(object sender, byte[] data)
        {
            FireBinaryReceivedEvent(data);
        }

        private void FireBinaryReceivedEvent(byte[] data)
        {
            this.BinaryDataReceived?.Invoke(this, data);
        }

        /// <summary>
        /// Formats a reading as id,dataId,value,timestamp with the value in invariant culture, e.g.
        /// "1,p,905.37,1234", so the decimal separator is always a point.
        /// </summary>
        private void SensorDataReceived(object sender, ISensorData<double> data)
        {
            FireAsciiReceivedEvent(data.GetId() + "," + data.GetDataId() + "," + data.GetData().ToString(CultureInfo.InvariantCulture) + "," + data.GetTimeStamp());
        }

        /// <summary>
        /// Runs until Close. Each pass waits for a signal, swaps the queue out under the lock and
        /// answers the copies outside it, so Write never waits for a reply to be raised.
        /// </summary>
        private void ConsumerTarget()
        {
            while (IsOpen)
            {
                _waitHandle.WaitOne();
                Queue<string> copyMessages;
                lock (this._lockObject)
                {
                    copyMessages = new Queue<string>(this._messages);
                    this._messages.Clear();
                    // The reset happens under the same lock as the clear, so any command enqueued
                    // afterwards sets the handle again and is not left waiting.
                    this._waitHandle.Reset();
                }

                while (copyMessages.Count > 0)
                {
                    FireAsciiReceivedEvent(Interpret(copyMessages.Dequeue()));
                }
            }
        }

        /// <summary>
        /// Tests the message against each command in order, and the first match builds the reply.
        /// Equals branches need the whole message, while StartsWith branches accept fields after a
        /// space. A message that matches nothing gets an empty reply.
        /// </summary>
        private string Interpret(string message)
        {
            var reply = "";
            if (message.Equals(SesProtocolKeywords.HELLO))
            {
                reply = SesProtocolMessages.HELLO_MSG;
            }
            else if (message.Equals(SesProtocolKeywords.INFO))
            {
                // The sensors array lists each id once, e.g. "1","5" for one pressure sensor.
                reply = string.Format(
                    "{{\"name\":\"{0}\",\"manufacturer\":\"{1}\",\"protocol\":\"{2}\",\"fw\":\"{3}\",\"baud\":{4},\"sensors\":[{5}]}}",
                    "FakeSensorHub", "Pelrebex", "1.1", "1.0.0f", "115200", SensorIds);
            }
            else if (message.StartsWith(SesProtocolKeywords.SensorInfo))
            {
                var msgWords = message.Split(' ');
                if(msgWords.Length < 2)
                    throw new FormatException("sinfo message format error: id is missing");
                var sidTuple = msgWords[1].Split('=');
                if (sidTuple.Length < 2)
                    throw new FormatException("sinfo message format error:  id uncomplete");
                var sensorId = sidTuple[1];
                var dds = "";
                foreach (var s in this._fakeSensors)
                {
                    if (s.Id.Equals(sensorId))
                    {
                        if (!string.IsNullOrEmpty(dds))
                        {
                            dds += ",";
                        }
                        dds += string.Format(SesProtocolMessages.DATA_DESCRIPTOR,
                            s.DataDescriptor.Name, s.DataDescriptor.Id, s.DataDescriptor.Type,
                            s.DataDescriptor.Unit);
                    }
                }
                // The fifth argument is the board index (id - 1) / 4, so ids 1 to 4 give 0 and id
                // 5 gives 1; dds joins the descriptors of every simulation with this id.
                reply = string.Format(SesProtocolMessages.SINFO_MSG,
                    sensorId, "Pelrebex", sensorId.Equals("5") ? "Audio Board" : "Pressure", 1234, (int.Parse(sensorId) - 1) / 4, dds);
            }
            else if (message.Equals(SesProtocolKeywords.MODES))
            {
                // Counts distinct mode commands, which is seven when there is at least one
                // pressure sensor.
                reply = $"{{\"modes\":{this.AllModes.Count}}}";
            }
            else if (message.StartsWith(SesProtocolKeywords.MODE))
            {
                // The id field indexes AllModes, which is ordered by first appearance: with a
                // pressure sensor present that is datarate, prs_mr, temp_mr, dgain, again, mix and
                // mixval.
                reply = JsonConvert.SerializeObject(this.AllModes[int.Parse(Field(message, "id"))]);
            }
            else if (message.Equals(SesProtocolKeywords.START))
            {
                foreach (var s in this._fakeSensors)
                {
                    s.Start();
                }
                reply = SesProtocolKeywords.ACK;
            }
            else if (message.StartsWith(SesProtocolKeywords.START_SENSOR))
            {
                var msgWords = message.Split(' ');
                if(msgWords.Length < 2)
                    throw new FormatException("start_sensor message format error: id is missing");
                var sidTuple = msgWords[1].Split('=');
                if (sidTuple.Length < 2)
                    throw new FormatException("start_sensor message format error: id uncomplete");
                foreach (var s in this._fakeSensors)
                {
                    if (s.Id.Equals(sidTuple[1]))
                    {
                        s.Start();
                    }
                }
                reply = SesProtocolKeywords.ACK;
            }
            else if (message.Equals(SesProtocolKeywords.STOP))
            {
                foreach (var s in this._fakeSensors)
                {
                    s.Stop();
                }
                reply = SesProtocolKeywords.ACK;
            }
            else if (message.StartsWith(SesProtocolKeywords.STOP_SENSOR))
            {
                var msgWords = message.Split(' ');
                if(msgWords.Length < 2)
                    throw new FormatException("stop_sensor message format error: id is missing");
                var sidTuple = msgWords[1].Split('=');
                if (sidTuple.Length < 2)
                    throw new FormatException("stop_sensor message format error: id uncomplete");
                foreach (var s in this._fakeSensors)
                {
                    if (s.Id.Equals(sidTuple[1]))
                    {
                        s.Stop();
                    }
                }
                reply = SesProtocolKeywords.ACK;
            }
            else if (message.Equals(SesProtocolKeywords.GET_ALL_MODES))
            {
                // Lists one entry per simulation and mode, so a pressure id appears three times
                // per mode; one pressure sensor gives 3 × 3 entries plus 5 for the audio board, 14
                // in all.
                var modesString = "";
                foreach (var s in this._fakeSensors)
                {
                    foreach (var mode in s.Modes)
                    {
                        var modeJson = $"{{\"sid\":\"{s.Id}\",\"md\":\"{mode.Command}\",\"val\":\"{mode.CurrentValue}\"}}";
                        if (!string.IsNullOrEmpty(modesString))
                        {
                            modesString += ",";
                        }
                        modesString += modeJson;
                    }
                }
                reply = $"[{modesString}]";
            }
            else if (message.StartsWith(SesProtocolKeywords.SET_MODE))
            {
                // Expects "sid=..;md=..;val=.." after the first space, in any order; a repeated
                // key keeps its last value.
                var content = message.Split(' ')[1];
                var pairs = content.Split(';');
                string sensorId = null;
                string modeId = null;
                string value = null;
                foreach (var pair in pairs)
                {
                    var keyAndValue = pair.Split('=');
                    if(keyAndValue[0].Equals("sid")) 
                        sensorId = keyAndValue[1];
                    else if(keyAndValue[0].Equals("md")) 
                        modeId = keyAndValue[1];
                    else if(keyAndValue[0].Equals("val")) 
                        value = keyAndValue[1];

                }
                // ACK here needs only the three fields to be present, so an unknown sensor id
                // still gets ACK but changes nothing.
                reply = String.IsNullOrEmpty(sensorId) || 
                        String.IsNullOrEmpty(modeId) || 
                        String.IsNullOrEmpty(value) ? SesProtocolKeywords.NACK : SesProtocolKeywords.ACK;

                // Mixer and gain values must match their pattern, e.g. "mix" accepts "1,2,500" but
                // not "2,0,5".
                if (reply.Equals(SesProtocolKeywords.ACK) && MixerFormats.TryGetValue(modeId, out var format) && !Regex.IsMatch(value, format))
                    reply = SesProtocolKeywords.NACK;

                foreach (var s in this._fakeSensors)
                {
                    if (s.Id.Equals(sensorId) && reply.Equals(SesProtocolKeywords.ACK))
                    {
                        // Every simulation with this id sets the mode, and for datarate each one
                        // also changes its own timer interval.
                        s.SetMode(modeId, value);
                        var mixval = s.Modes.FirstOrDefault(m => m.Command.Equals("mixval"));
                        // Modes hands out the sensor's own Mode objects, so writing CurrentValue
                        // here changes the mixval that later get_mode and get_all_modes replies
                        // show.
                        if (mixval != null && MixerFormats.ContainsKey(modeId))
                            mixval.CurrentValue = Mixed(mixval.CurrentValue, modeId, value.Split(','));
                    }
                }
            }
            else if (message.Equals(SesProtocolKeywords.REGISTERS))
            {
                // The interpolation inserts the literal 0, so the reply is always {"registers":0}.
                reply = $"{{\"registers\":{0}}}";
            }
            else if (message.Equals("get_settings"))
            {
                reply = JsonConvert.SerializeObject(this._settings);
            }
            else if (message.StartsWith("set_setting"))
            {
                // E.g. "set_setting setting=period;val=50" sets Sample Period to 50; an unknown
                // command or an unparsable value gets NACK.
                var command = Field(message, "setting");
                var setting = this._settings.Find(s => s.Command.Equals(command));
                reply = SesProtocolKeywords.NACK;
                if (setting != null && double.TryParse(Field(message, "val"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    setting.Value = value;
                    reply = SesProtocolKeywords.ACK;
                }
            }
            else if (message.StartsWith("get ") || message.StartsWith("set "))
            {
                // E.g. "set sid=1;addr=16;value=7" stores 7 under "1;16", after which "get
                // sid=1;addr=16" replies {"addr":16,"val":7}; an unknown sid or a non-integer addr
                // gets NACK.
                var sid = Field(message, "sid");
                reply = SesProtocolKeywords.NACK;
                if (this._fakeSensors.Exists(s => s.Id.Equals(sid)) && int.TryParse(Field(message, "addr"), out var addr))
                {
                    var key = sid + ";" + addr;
                    if (message.StartsWith("get "))
                    {
                        this._registerValues.TryGetValue(key, out var regValue);
                        reply = $"{{\"addr\":{addr},\"val\":{regValue}}}";
                    }
                    else if (int.TryParse(Field(message, "value"), out var regValue))
                    {
                        this._registerValues[key] = regValue;
                        reply = SesProtocolKeywords.ACK;
                    }
                }
            }
            else if (message.StartsWith("get_mode"))
            {
                // "get_mode" reaches this branch because the underscore keeps it from matching
                // "get ". The lookup uses the first simulation with this id and gets NACK when the
                // sensor or the mode is missing.
                var sid = Field(message, "sid");
                var md = Field(message, "md");
                var sensor = this._fakeSensors.Find(s => s.Id.Equals(sid));
                var mode = sensor?.Modes.FirstOrDefault(m => m.Command.Equals(md));
                reply = mode == null ? SesProtocolKeywords.NACK : $"{{\"sid\":\"{sensor.Id}\",\"md\":\"{mode.Command}\",\"val\":\"{mode.CurrentValue}\"}}";
            }
            else if (message.StartsWith(SesProtocolKeywords.APPLY_ALL))
            {
                var sid = Field(message, "sid");
                // Only checks that the sensor exists; nothing is applied.
                reply = this._fakeSensors.Exists(s => s.Id.Equals(sid)) ? SesProtocolKeywords.ACK : SesProtocolKeywords.NACK;
            }
            return reply;
        }

        /// <summary>
        /// The value formats of the audio board's mixer and gain modes.
        /// </summary>
        private static readonly Dictionary<string, string> MixerFormats = new Dictionary<string, string>
        {
            { "mix", @"^[01],[0-3],\d+$" }, { "again", @"^-?\d+,[0-3]$" }, { "dgain", @"^-?\d+,[0-3]$" }
        };

        /// <summary>
        /// The mixer values after a mixer or gain mode set.
        /// </summary>
        private static string Mixed(string mixValues, string modeId, string[] fields)
        {
            // Indexes follow the 16 mixval fields. Mix "channel,mic,value" writes index
            // channel*4+mic, so "1,2,500" sets index 6 to 500. A gain "value,mic" writes 8+mic for
            // again or 12+mic for dgain, so dgain "30,3" sets index 15 to 30.
            var values = mixValues.Split(',');
            if (modeId.Equals("mix"))
                values[int.Parse(fields[0]) * 4 + int.Parse(fields[1])] = fields[2];
            else
                values[(modeId.Equals("again") ? 8 : 12) + int.Parse(fields[1])] = fields[0];
            return string.Join(",", values);
        }

        /// <summary>
        /// Gives each of the sensors its own copy of a mode.
        /// </summary>
        private void AddMode(string name, string command, string unit, string currentValue, string[] values, params string[] sensorIds)
        {
            // Each id gets one Mode object, shared by all simulations of that id, so a value set
            // through one of them is seen by the others; Relates lists every id the mode was added
            // for.
            foreach (var id in sensorIds)
            {
                var mode = new Mode(name, command, values.ToList(), currentValue) { Unit = unit, Relates = sensorIds.ToList() };
                this._fakeSensors.FindAll(s => s.Id.Equals(id)).ForEach(s => s.AddMode(mode));
            }
        }

        /// <summary>
        /// The modes the hub lists, one per command.
        /// </summary>
        private List<Mode> AllModes => this._fakeSensors.SelectMany(s => s.Modes).GroupBy(m => m.Command).Select(g => g.First()).ToList();

        /// <summary>
        /// Quoted and comma-joined, with repeated ids removed.
        /// </summary>
        private string SensorIds => string.Join(",", this._fakeSensors.Select(s => "\"" + s.Id + "\"").Distinct());

        /// <summary>
        /// The value of the message's field "name=value" (the last one of that name), null when it has none.
        /// </summary>
        private static string Field(string message, string name)
        {
            // Only the second space-separated word is read, e.g. Field("get sid=1;addr=16",
            // "addr") gives "16"; a pair without exactly one '=' is skipped.
            var msgWords = message.Split(' ');
            return (msgWords.Length < 2 ? new string[0] : msgWords[1].Split(';'))
                .Select(pair => pair.Split('='))
                .LastOrDefault(keyAndValue => keyAndValue.Length == 2 && keyAndValue[0].Equals(name))?[1];
        }

        public event ReceivedEventHandler AsciiDataReceived;
        public event ReceivedEventHandler BinaryDataReceived;

        /// <summary>
        /// Only Open and Close change this, and the consumer loop checks it.
        /// </summary>
        public bool IsOpen { get; private set; }

        public void Close()
        {
            // Setting the handle after clearing IsOpen wakes the consumer, which answers what it
            // already took and then sees false and ends.
            IsOpen = false;
            this._waitHandle.Set();
        }

        /// <summary>
        /// Queued commands in _messages are left alone.
        /// </summary>
        public void Flush()
        {
        }

        /// <summary>
        /// Each call starts a new consumer thread.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
            this._consumerThread = new Thread(ConsumerTarget) { IsBackground = true };
            this._consumerThread.Start();
        }

        /// <summary>
        /// Takes one command per call: a single leading '$' and a single trailing "\n" are removed,
        /// so "$get sid=1;addr=16\n" is queued as "get sid=1;addr=16".
        /// </summary>
        public void Write(byte[] bytes)
        {
            var message = Encoding.ASCII.GetString(bytes);
            lock (this._lockObject)
            {
                if (message.StartsWith("$"))
                {
                    message = message.Substring(1);
                }
                if (message.EndsWith("\n"))
                {
                    message = message.Substring(0, message.Length - 1);
                }
                this._messages.Enqueue(message);
                this._waitHandle.Set();
            }
        }

        private void FireAsciiReceivedEvent(string msg)
        {
            AsciiDataReceived?.Invoke(this, msg);
        }
    }
}
