using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.Communications.Simulation
{
    public class CommPortSimulation : ICommunicationPort
    {
        private readonly object _lockObject = new object();

        private readonly Thread _consumerThread;
        private readonly EventWaitHandle _waitHandle;
        private readonly Queue<string> _messages = new Queue<string>();

        private readonly List<SensorSimulation> _fakeSensors = new List<SensorSimulation>();
        private readonly int _numberOfSensors;

        public CommPortSimulation(int numberOfSensors = 1)
        {
            _consumerThread = new Thread(ConsumerTarget);
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            var dds = new[]
            {
                new DataDescriptor("p", "Pressure", "d", "mBar"),
                new DataDescriptor("t", "Temperature", "d", "degC"),
                new DataDescriptor("a", "Altitude", "d", "m")
            };

            for (var i = 1; i < numberOfSensors + 1; i++)
            {
                this._fakeSensors.Add(new SensorSimulation(i.ToString(), new DataDescriptor("s", "audio", "d", ""), 0, 100,
                    new BinaryDescriptor(BitDepth.DEPTH_24BIT, 4, 1024, BinaryAlignment.LEFT_ALIGNED)));
                this._fakeSensors.Add(new SensorSimulation(i.ToString(), dds[0], 905, 906));
            }

            foreach (var s in this._fakeSensors)
            {
                s.SensorDataReceived += this.SensorDataReceived;
                s.SensorBinaryDataReceived += this.SensorBinaryDataReceived;
            }

            this._numberOfSensors = numberOfSensors;
        }

        private void SensorBinaryDataReceived(object sender, byte[] data)
        {
            FireBinaryReceivedEvent(data);
        }

        private void FireBinaryReceivedEvent(byte[] data)
        {
            this.BinaryDataReceived?.Invoke(this, data);
        }

        private void SensorDataReceived(object sender, ISensorData<double> data)
        {
            FireAsciiReceivedEvent(data.GetId() + "," + data.GetDataId() + "," + data.GetData().ToString(CultureInfo.InvariantCulture) + "," + data.GetTimeStamp());
        }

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
                    this._waitHandle.Reset();
                }

                while (copyMessages.Count > 0)
                {
                    FireAsciiReceivedEvent(Interpret(copyMessages.Dequeue()));
                }
            }
        }

        private string Interpret(string message)
        {
            var reply = "";
            if (message.Equals("hello"))
            {
                reply = "{\"pt\":\"urn:{557C199C-D246-43D5-8079-A68986BBAEB1}\",\"uuid\":\"\",\"username\":\"\"}";
            }
            else if (message.Equals("info"))
            {
                var ids = "";
                for (var i = 0; i < this._numberOfSensors; i++)
                {
                    ids += "\"" + (i + 1) + "\"";
                    if (i + 1 < this._numberOfSensors)
                    {
                        ids += ",";
                    }
                }
                reply = string.Format(
                    "{{\"name\":\"{0}\",\"manufacturer\":\"{1}\",\"protocol\":\"{2}\",\"fw\":\"{3}\",\"baud\":{4},\"sensors\":[{5}]}}",
                    "FakeSensorHub", "Pelrebex", "1.1", "1.0.0f", "115200", ids);
            }
            else if (message.StartsWith("sinfo"))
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
                        dds += string.Format("{{\"name\":\"{0}\", \"id\":\"{1}\", \"type\":\"{2}\",\"unit\":\"{3}\"}}",
                            s.DataDescriptor.Name, s.DataDescriptor.Id, s.DataDescriptor.Type,
                            s.DataDescriptor.Unit);
                    }
                }
                reply = string.Format("{{\"id\":\"{0}\",\"manufacturer\":\"{1}\",\"type\":\"{2}\",\"chip_id\":{3},\"port\":{4},\"dds\":[{5}]}}",
                    sensorId, "Pelrebex", "Pressure", 1234, 0, dds);
            }
            else if (message.Equals("modes"))
            {
                reply = $"{{\"modes\":{1}}}";
            }
            else if (message.StartsWith("mode"))
            {
                reply = $"{{\"name\":\"{"Data Rate"}\",\"cmd\":\"{"datarate"}\",\"unit\":\"{"Hz"}\",\"val\":[{""}],\"relates\":[{"\"1\""}]}}";
                var m = new Mode("Data Rate", "datarate", new List<string> {"1", "2", "3"}, "1");
                foreach (var s in this._fakeSensors)
                {
                    s.AddMode(m);
                }
            }
            else if (message.Equals("start"))
            {
                foreach (var s in this._fakeSensors)
                {
                    s.Start();
                }
                reply = "ack";
            }
            else if (message.StartsWith("start_sensor"))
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
                reply = "ack";
            }
            else if (message.Equals("stop"))
            {
                foreach (var s in this._fakeSensors)
                {
                    s.Stop();
                }
                reply = "ack";
            }
            else if (message.StartsWith("stop_sensor"))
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
                reply = "ack";
            }
            else if (message.Equals("get_all_modes"))
            {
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
            else if (message.StartsWith("set_mode"))
            {
                var content = message.Split(' ')[1];
                var pairs = content.Split(';');
                string sensorId = null;
                string modeId = null;
                string value = null;
                foreach (var pair in pairs)
                {
                    var tmp = pair.Split('=');
                    if(tmp[0].Equals("sid")) 
                        sensorId = tmp[1];
                    else if(tmp[0].Equals("md")) 
                        modeId = tmp[1];
                    else if(tmp[0].Equals("val")) 
                        value = tmp[1];

                }
                reply = String.IsNullOrEmpty(sensorId) || 
                        String.IsNullOrEmpty(modeId) || 
                        String.IsNullOrEmpty(value) ? "nack" : "ack";

                foreach (var s in this._fakeSensors)
                {
                    if (s.Id.Equals(sensorId))
                    {
                        s.SetMode(modeId, value);
                    }
                }
            }
            else if (message.Equals("registers"))
            {
                reply = $"{{\"registers\":{0}}}";
            }
            return reply;
        }

        public event ReceivedEventHandler AsciiDataReceived;
        public event ReceivedEventHandler BinaryDataReceived;

        public bool IsOpen { get; private set; }

        public void Close()
        {
            IsOpen = false;
        }

        public void Flush()
        {
        }

        public void Open()
        {
            IsOpen = true;
            this._consumerThread.Start();
        }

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
