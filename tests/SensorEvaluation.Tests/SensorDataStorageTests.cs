using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SensorEvaluation.Communications.ApplicationLayer;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class SensorDataStorageTests
    {
        [Fact]
        public async Task AfterDisconnect_ReaderReadsBackTheStreamedValues()
        {
            // The storage names its folder by the second and appends to its files: start in a second of our own.
            var second = DateTime.Now.Second;
            while (DateTime.Now.Second == second)
            {
                Thread.Sleep(20);
            }
            var manager = SimulatedHub.Create();
            var sensor = SimulatedHub.ValueSensor(await SimulatedHub.ConnectAsync(manager));
            var col = sensor.DataDescriptors.FindIndex(d => d.Id == "p");
            var streamed = new ConcurrentQueue<(long, double)>();
            manager.SensorDataReceived += (s, d) =>
            {
                if (d.GetId() == sensor.Id && d.GetDataId() == "p")
                {
                    streamed.Enqueue((d.GetTimeStamp(), d.GetData()));
                }
            };

            Assert.True(await manager.Start());
            await Task.Delay(1500);
            var expected = streamed.ToList();
            await manager.Disconnect();

            var buffer = manager.GetSensorDataBuffer(int.Parse(sensor.Id) - 1);
            for (var i = 0; i < 100 && !File.Exists(buffer.FilePath); i++)
            {
                await Task.Delay(50);
            }
            var reader = new SensorDataStorage.SensorDataReader(buffer);
            Assert.True(reader.StartReading());
            var timeStamps = new long[2 * sensor.DataDescriptors.Count];
            var values = new double[sensor.DataDescriptors.Count];
            var read = new List<(long, double)>();
            while (!reader.IsComplete() && reader.ReadRow(timeStamps, values))
            {
                if (timeStamps[2 * col] != -1)
                {
                    read.Add((timeStamps[2 * col + 1], values[col]));
                }
            }

            Assert.True(expected.Count > 3, "values streamed: " + expected.Count);
            var first = read.IndexOf(expected[0]);
            Assert.True(first >= 0, "first streamed value not read back");
            Assert.Equal(expected, read.Skip(first).Take(expected.Count));
        }
    }
}
