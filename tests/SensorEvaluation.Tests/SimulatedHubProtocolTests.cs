/*
 * Drives a hub made by SimulatedHub.CreateConnectedAsync against either a CommPortSimulation or
 * the LinePort from SensorHubConnectionTests, and checks the request and reply protocol. Settings,
 * registers and modes must read back what was set, and malformed sets must be refused. Replies
 * that come after their wait has ended must give null or false and must not be taken as the reply
 * to a later command. Each test ends by disconnecting, and the last one checks that this stops the
 * simulation's consumer thread.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Communications.ApplicationLayer.Audio;
using SensorEvaluation.Communications.Simulation;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class SimulatedHubProtocolTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own
        /// simulation.
        /// </summary>
        private readonly CommPortSimulation _sim = new CommPortSimulation();

        [Fact]
        public async Task SettingsAreListedAndKeepTheValueSet()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            var settings = await hub.GetAllSettings();
            // GetAllSettings hands back the very list stored on SensorHub.Settings, not a copy.
            Assert.Same(settings, hub.SensorHub.Settings);
            var setting = Assert.Single(settings);

            // The value is sent as the text "42.5", and the setting read back must hold the number
            // 42.5.
            Assert.True(await hub.SetSetting(setting.Command, "42.5"));
            Assert.Equal(42.5, (await hub.GetAllSettings()).Single().Value);
            await hub.Disconnect();
        }

        [Fact]
        public async Task WrittenRegisterReadsBack()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            Assert.True(await hub.SetRegister("1", 0x20, 77));
            Assert.Equal(77, await hub.GetRegisterValue("1", 0x20));
            var register = await hub.GetRegister("1", 0x20);
            Assert.Equal(0x20, register.Address);
            Assert.Equal(77, register.Value);
            await hub.Disconnect();
        }

        [Fact]
        public async Task GetModeGivesTheValueSet()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            Assert.True(await hub.SetMode("5", "datarate", "3"));
            Assert.Equal("3", (await hub.GetMode("5", "datarate")).Value);
            await hub.Disconnect();
        }

        [Fact]
        public async Task PressureRatesAreNumbersAndMixerValuesFollowTheMixerSet()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            var modes = hub.SensorHub.GetSensor("1").Modes;
            // Parsing with the invariant culture throws, and so fails Assert.All, if prs_mr or
            // temp_mr is not a number written with a '.' decimal point.
            Assert.All(new[] { "prs_mr", "temp_mr" }, md => double.Parse(modes.Single(m => m.Command == md).CurrentValue, CultureInfo.InvariantCulture));
            // The mix value is the text "channel,position,mixer", built from the enum integers and
            // the mixer value for -6 dB.
            Assert.True(await hub.SetMode("5", "mix", (int)MicChannel.ChannelLeft + "," + (int)MicPosition.Xa2Mic1 + "," + hub.DbToMixerValue(-6)));
            var mixval = (await hub.GetMode("5", "mixval")).Value.Split(',');
            Assert.Equal(16, mixval.Length);
            // Mixer entry 6 must convert back to -6 dB when rounded to one decimal place.
            Assert.Equal(-6, hub.MixerToDbValue(double.Parse(mixval[6])), 1);
            await hub.Disconnect();
        }

        [Fact]
        public async Task UnansweredOrLateRepliesGiveNoValue()
        {
            var port = new SensorHubConnectionTests.LinePort();
            var hub = await SimulatedHub.CreateConnectedAsync(port);
            Assert.NotNull(await hub.GetMode("5", "datarate"));
            Assert.NotNull(await hub.GetAllSettings());

            // Once Unanswered is set to "get_", each of the following get requests must yield null
            // rather than wait forever.
            port.Unanswered = "get_";
            Assert.Null(await hub.GetMode("5", "datarate"));
            Assert.Null(await hub.GetAllModes());
            Assert.Null(await hub.GetAllSettings());
            await Task.Delay(100);
            // The 100 ms pause lets the earlier wait end first, so the next GetAllSettings must
            // not take this stale "[]" as its reply.
            port.Receive("[]"); // the settings come after the wait for them has ended
            Assert.Null(await hub.GetAllSettings());
            await hub.Disconnect();
        }

        [Fact]
        public async Task LateAckIsNotTheNextCommandsOutcome()
        {
            var port = new SensorHubConnectionTests.LinePort();
            var hub = await SimulatedHub.CreateConnectedAsync(port);
            // SetMode gets no ack and returns false; the ack that arrives later must not become
            // the outcome of the refused SetSetting that follows, and a normal SetMode must still
            // succeed afterwards.
            port.Unanswered = "set_mode";
            Assert.False(await hub.SetMode("5", "datarate", "2"));
            await Task.Delay(100);
            port.Receive("ack");
            port.Unanswered = null;

            Assert.False(await hub.SetSetting("period", "fast"));
            Assert.True(await hub.SetMode("5", "datarate", "2"));
            await hub.Disconnect();
        }

        [Fact]
        public async Task RegistersWrittenTogetherAreEachAcknowledged()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            // Four writes, to addresses 0x20 to 0x23, run at once, and each must get its own
            // acknowledgement even though the requests overlap.
            var written = await Task.WhenAll(Enumerable.Range(0, 4).Select(i => hub.SetRegister("1", 0x20 + i, i)));
            Assert.All(written, Assert.True);
            await hub.Disconnect();
        }

        [Fact]
        public async Task MalformedSetIsRefused()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            // "fast" is not a number, and an empty ApplyAll string must be refused too.
            Assert.False(await hub.SetSetting("period", "fast"));
            Assert.False(await hub.SetRegister("9", 0x20, 1));
            Assert.False(await hub.ApplyAll(""));
            await hub.Disconnect();
        }

        [Fact]
        public async Task AudioBoardIsSensorFiveOnTheSecondPort()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            // Port number 1 must hold exactly one sensor.
            var audio = hub.SensorHub.SensorHubPorts.Single(p => p.PortNumber == 1).Sensors.Single();
            Assert.Equal("5", audio.Id);
            Assert.Equal("Audio Board", audio.Type);
            Assert.StartsWith("Sound", audio.DataDescriptors.Single(d => d.Id == "s").Name);
            Assert.DoesNotContain("left", audio.DataDescriptors.Single(d => d.Id == "s").Name); // the spectrum analyser adds the channel
            var pressure = hub.SensorHub.GetSensor("1");
            // Assert.Equal compares the sequences in order, so the descriptors must come as p, t,
            // a.
            Assert.Equal(new[] { "p", "t", "a" }, pressure.DataDescriptors.Select(d => d.Id));
            await hub.Disconnect();
        }

        [Fact]
        public async Task DisconnectEndsTheSimulationThread()
        {
            var hub = await SimulatedHub.CreateConnectedAsync(this._sim);
            await hub.Disconnect();
            // Reads the private _consumerThread field by reflection; if the field is renamed,
            // GetField returns null and the test throws. Join returns false if the thread is still
            // alive after two seconds.
            var thread = (Thread)typeof(CommPortSimulation)
                .GetField("_consumerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this._sim);
            Assert.True(thread.Join(2000));
        }
    }
}
