using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SensorEvaluation.Communications;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Communications.DataLinkLayer;
using SensorEvaluation.Communications.Simulation;
using SensorEvaluation.Models.SensorHubModels;
using Xunit;

// The hub code keeps process-wide state (the simulation's time stamps, the storage's data indexes),
// as the program has one hub at a time: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SensorEvaluation.Tests
{
    /// <summary>The simulated hub joined as ConnectorViewModel joins a serial device.</summary>
    internal static class SimulatedHub
    {
        /// <summary>
        /// Without a port a fresh CommPortSimulation is used; a test passes its own port to watch
        /// or alter what passes between them.
        /// </summary>
        public static SensorHubManager Create(ICommunicationPort port = null)
        {
            // The program creates the storage folder when it starts.
            Directory.CreateDirectory(Path.GetTempPath() + @"brirara_sensorevaluation_data\");
            return new SensorHubManager("simulation", new SerialPortDataLink(port ?? new CommPortSimulation()));
        }

        public static async Task<SensorHub> ConnectAsync(SensorHubManager manager)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from running inside the hub's
            // receive callback when the info arrives.
            var info = new TaskCompletionSource<SensorHub>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before Connect, so the info cannot arrive before anyone listens.
            manager.SensorHubInfoReceived += (s, hub) => info.TrySetResult(hub);
            Assert.True(await manager.Connect());
            // Waits at most five seconds; a hub that never reports fails here instead of hanging
            // the test.
            Assert.Same(info.Task, await Task.WhenAny(info.Task, Task.Delay(5000)));
            return info.Task.Result;
        }

        public static async Task<SensorHubManager> CreateConnectedAsync(ICommunicationPort port = null)
        {
            var manager = Create(port);
            await ConnectAsync(manager);
            return manager;
        }

        /// <summary>Once values in flight have come, no more arrive.</summary>
        public static async Task AssertNoMoreArrive<T>(ConcurrentQueue<T> received)
        {
            // The first pause lets values already sent drain; the count is then compared across a
            // second pause.
            await Task.Delay(500);
            var count = received.Count;
            await Task.Delay(500);
            Assert.Equal(count, received.Count);
        }

        /// <summary>A sensor that streams values (not the audio data descriptor "s").</summary>
        public static Sensor ValueSensor(SensorHub hub)
        {
            // First throws when no sensor has "p", which fails the calling test.
            return hub.GetAllSensors().First(s => s.DataDescriptors.Any(d => d.Id == "p"));
        }
    }

    public class SensorHubConnectionTests
    {
        [Fact]
        public async Task Connect_ReportsHubWithSensorsDescriptorsAndModeValues()
        {
            var manager = SimulatedHub.Create();
            var hub = await SimulatedHub.ConnectAsync(manager);

            Assert.Equal("FakeSensorHub", hub.Name);
            Assert.Same(hub, manager.SensorHub);
            var sensors = hub.GetAllSensors().ToList();
            Assert.NotEmpty(sensors);
            Assert.All(sensors, s => Assert.NotEmpty(s.DataDescriptors));
            Assert.Contains(SimulatedHub.ValueSensor(hub).DataDescriptors, d => d.Name == "Pressure" && d.Unit == "mBar");
            var modes = sensors.SelectMany(s => s.Modes).ToList();
            Assert.Contains(modes, m => m.Command == "datarate");
            Assert.All(modes, m => Assert.False(string.IsNullOrEmpty(m.CurrentValue)));
            await manager.Disconnect();
        }

        [Fact]
        public async Task Start_StreamsValuesInRangeWithRisingTimestamps_StopEndsThem()
        {
            var manager = SimulatedHub.Create();
            var hub = await SimulatedHub.ConnectAsync(manager);
            var values = new ConcurrentQueue<ISensorData<double>>();
            var binary = new ConcurrentQueue<byte[]>();
            manager.SensorDataReceived += (s, d) => values.Enqueue(d);
            manager.SensorBinaryDataReceived += (s, d) => binary.Enqueue(d.GetData());

            Assert.True(await manager.Start());
            // About 1.5 s of streaming, in which more than three values are expected.
            await Task.Delay(1500);
            Assert.True(await manager.Stop());

            var received = values.ToList();
            Assert.True(received.Count > 3, "values received: " + received.Count);
            Assert.All(received, d => Assert.Contains(hub.GetSensor(d.GetId()).DataDescriptors, dd => dd.Id == d.GetDataId()));
            Assert.All(received.Where(d => d.GetDataId() == "p"), d => Assert.InRange(d.GetData(), 905, 906));
            // Time stamps may repeat but never go back; the check after the loop makes sure they
            // do advance.
            for (var i = 1; i < received.Count; i++)
            {
                Assert.True(received[i].GetTimeStamp() >= received[i - 1].GetTimeStamp());
            }
            Assert.True(received.Last().GetTimeStamp() > received.First().GetTimeStamp());
            Assert.Contains(binary, p => p != null && p.Length > 0);

            await SimulatedHub.AssertNoMoreArrive(values);
            await manager.Disconnect();
        }

        [Fact]
        public async Task SetMode_IsAcknowledgedAndChangesTheModel()
        {
            var manager = SimulatedHub.Create();
            var hub = await SimulatedHub.ConnectAsync(manager);
            var sensor = hub.GetAllSensors().First(s => s.Modes.Any(m => m.Command == "datarate"));
            var mode = sensor.Modes.First(m => m.Command == "datarate");
            // Picks a value other than the current one, so the check below cannot pass on the old
            // value.
            var value = mode.CurrentValue == "2" ? "3" : "2";

            Assert.True(await manager.SetMode(sensor.Id, "datarate", value));

            Assert.Equal(value, mode.CurrentValue);
            await manager.Disconnect();
        }

        [Fact]
        public async Task StartSensor_StreamsOnlyThatSensor_StopSensorEndsIt()
        {
            var manager = SimulatedHub.Create();
            var sensor = SimulatedHub.ValueSensor(await SimulatedHub.ConnectAsync(manager));
            var values = new ConcurrentQueue<ISensorData<double>>();
            manager.SensorDataReceived += (s, d) => values.Enqueue(d);

            Assert.True(await manager.StartSensor(sensor.Id));
            await Task.Delay(1000);
            Assert.True(await manager.StopSensor(sensor.Id));

            Assert.NotEmpty(values);
            Assert.All(values, d => Assert.Equal(sensor.Id, d.GetId()));
            await SimulatedHub.AssertNoMoreArrive(values);
            await manager.Disconnect();
        }

        [Fact]
        public async Task Reconnect_ReportsTheHubWithItsModesAgain()
        {
            var manager = SimulatedHub.Create();
            await SimulatedHub.ConnectAsync(manager);
            await manager.Disconnect();

            var hub = await SimulatedHub.ConnectAsync(manager);

            Assert.Contains(hub.GetAllSensors().SelectMany(s => s.Modes), m => m.Command == "datarate");
            await manager.Disconnect();
        }

        [Theory]
        [InlineData("d,w,1,Sensor overflow", "Warning")]
        [InlineData("d,e,1,Sensor overflow", "e")]
        public async Task DebugLine_RaisesSensorErrorMessageWithItsClass(string line, string messageClass)
        {
            var port = new LinePort();
            var manager = SimulatedHub.Create(port);
            await SimulatedHub.ConnectAsync(manager);
            SensorErrorMessage message = null;
            manager.SensorErrorMessageReceived += (s, m) => message = m;

            // A debug line without its message text raises no message.
            port.Receive("d,w,1");
            Assert.Null(message);
            port.Receive(line);

            Assert.Equal(messageClass, message.MessageClass);
            Assert.Equal("1", message.SensorId);
            Assert.Equal("Sensor overflow", message.Message);
            await manager.Disconnect();
        }

        /// <summary>The simulated hub's port, through which the test also receives a line the hub could send.</summary>
        internal class LinePort : ICommunicationPort
        {
            private readonly CommPortSimulation _simulation = new CommPortSimulation();

            public event ReceivedEventHandler AsciiDataReceived
            {
                // Handlers go to both the simulation and Lines, so Receive reaches the same
                // listeners as lines from the simulated hub.
                add { this._simulation.AsciiDataReceived += value; this.Lines += value; }
                remove { this._simulation.AsciiDataReceived -= value; this.Lines -= value; }
            }

            public event ReceivedEventHandler BinaryDataReceived
            {
                add { this._simulation.BinaryDataReceived += value; }
                remove { this._simulation.BinaryDataReceived -= value; }
            }

            private event ReceivedEventHandler Lines;

            public bool IsOpen => this._simulation.IsOpen;

            public void Receive(string line) => this.Lines?.Invoke(this, line);

            public void Open() => this._simulation.Open();

            public void Close() => this._simulation.Close();

            /// <summary>Messages that start with this get no answer, as from a hub that is busy.</summary>
            public string Unanswered { get; set; }

            public void Write(byte[] bytes)
            {
                // Commands are written as "$" and the command name; a match never reaches the
                // simulation, so no reply comes.
                if (this.Unanswered == null || !System.Text.Encoding.ASCII.GetString(bytes).StartsWith("$" + this.Unanswered))
                    this._simulation.Write(bytes);
            }

            public void Flush() => this._simulation.Flush();
        }
    }
}
