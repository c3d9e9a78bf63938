using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Models.SensorHubModels;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class SensorDataStorageTests
    {
        [Fact]
        public async Task AfterDisconnect_ReaderReadsBackTheStreamedValues()
        {
            var (manager, sensor, streamed) = await StreamForAWhile();
            var expected = streamed.ToList();
            await manager.Disconnect();

            var buffer = manager.GetSensorDataBuffer(int.Parse(sensor.Id) - 1);
            for (var i = 0; i < 100 && !File.Exists(buffer.FilePath); i++)
            {
                await Task.Delay(50);
            }
            var read = ReadBack(buffer, sensor);

            Assert.True(expected.Count > 3, "values streamed: " + expected.Count);
            var first = read.IndexOf(expected[0]);
            Assert.True(first >= 0, "first streamed value not read back");
            Assert.Equal(expected, read.Skip(first).Take(expected.Count));
        }

        [Fact]
        public async Task WhileStillInMemory_ReaderReadsTheLastValueToo()
        {
            var (manager, sensor, streamed) = await StreamForAWhile();
            Assert.True(await manager.Stop());
            await SimulatedHub.AssertNoMoreArrive(streamed);

            var read = ReadBack(manager.GetSensorDataBuffer(int.Parse(sensor.Id) - 1), sensor);

            Assert.Equal(streamed.Last(), read.Last());
            await manager.Disconnect();
        }

        [Fact]
        public async Task AcrossBufferSwitches_ReaderReadsBackEveryValue()
        {
            var (storage, (sensor, _)) = NewStorage();

            // 853 rows fill a buffer of three columns: 2000 rows switch buffers twice.
            for (var row = 0; row < 2000; row++)
            {
                foreach (var dd in sensor.DataDescriptors)
                {
                    storage.AddSensorData(new SensorData<double>("1", dd.Id, row + dd.Id[0] / 1000.0, 10 * row, 0), 10 * row);
                }
                if (row % 100 == 0) await Task.Delay(10); // the stored buffer is written in the background
            }

            await Task.Delay(200);
            foreach (var dd in sensor.DataDescriptors)
            {
                var added = Enumerable.Range(0, 2000).Select(row => (10L * row, row + dd.Id[0] / 1000.0));
                Assert.Equal(added, ReadBack(storage.GetSensorDataBuffer(0), sensor, dd.Id));
            }
        }

        [Fact]
        public async Task RestartedWithTheSamePorts_StoresInTheNewFolderOnly()
        {
            var (storage, sensor) = NewStorage();
            storage.AddSensorData(new SensorData<double>("1", "p", 1.5, 10, 0), 10);
            storage.Stop();
            await Task.Delay(200);
            var firstPath = storage.GetSensorDataBuffer(0).FilePath;

            // The storage names its folder by the second.
            var second = DateTime.Now.Second;
            while (DateTime.Now.Second == second)
            {
                Thread.Sleep(20);
            }
            Assert.True(storage.Restart(new List<SensorHubPort> { sensor.Port }));
            storage.AddSensorData(new SensorData<double>("1", "p", 2.5, 20, 0), 20);
            storage.Stop();
            await Task.Delay(200);

            Assert.NotEqual(firstPath, storage.GetSensorDataBuffer(0).FilePath);
            Assert.Equal(new[] { (20L, 2.5) }, ReadBack(storage.GetSensorDataBuffer(0), sensor.Sensor));
        }

        [Fact]
        public async Task StopAfterAFullBufferOverflowed_StoresEveryRowInTheFile()
        {
            var (storage, sensor) = NewStorage();

            // Pressure alone fills the 853 rows of a buffer of three columns without completing it: 5 rows overflow.
            for (var row = 0; row < 858; row++)
            {
                Assert.True(storage.AddSensorData(new SensorData<double>("1", "p", row, 10 * row, 0), 10 * row));
            }
            storage.Stop();
            await Task.Delay(200);

            Assert.Equal(858 * 3 * SensorDataStorage.DataBuffer.ColSize, new FileInfo(storage.GetSensorDataBuffer(0).FilePath).Length);
        }

        [Fact]
        public void SampleOfAnUnconfiguredSensorOrDataType_IsNotAdded()
        {
            var (storage, _) = NewStorage();

            Assert.True(storage.AddSensorData(new SensorData<double>("1", "p", 1, 10, 0), 10));
            Assert.False(storage.AddSensorData(new SensorData<double>("1", "x", 1, 10, 0), 10));
            Assert.False(storage.AddSensorData(new SensorData<double>("2", "p", 1, 10, 0), 10));
        }

        [Fact]
        public void ReceivedTimeStamp_IsUtcMillisecondsSince1970()
        {
            var utcNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Assert.InRange(new Communications.ReceivedDataTimestamp().GetUtcTimeStamp(0), utcNow - 1000, utcNow + 1000);
        }

        /// <summary>A started storage of a sensor "1" with pressure, temperature and altitude on port 0.</summary>
        private static (SensorDataStorage, (Sensor Sensor, SensorHubPort Port)) NewStorage()
        {
            var sensor = new Sensor { Id = "1" };
            sensor.DataDescriptors.AddRange(new[] { "p", "t", "a" }.Select(id => new DataDescriptor(id, id, "float", "")));
            var port = new SensorHubPort("Port 1", 0);
            port.Sensors.Add(sensor);
            var folder = Path.Combine(Path.GetTempPath(), "storage_" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar);
            Directory.CreateDirectory(folder);
            var storage = new SensorDataStorage(folder);
            Assert.True(storage.Restart(new List<SensorHubPort> { port }));
            return (storage, (sensor, port));
        }

        /// <summary>The pressure values of the simulated hub's value sensor, streamed for a while.</summary>
        private static async Task<(SensorHubManager, Sensor, ConcurrentQueue<(long, double)>)> StreamForAWhile()
        {
            // The storage names its folder by the second and appends to its files: start in a second of our own.
            var second = DateTime.Now.Second;
            while (DateTime.Now.Second == second)
            {
                Thread.Sleep(20);
            }
            var manager = SimulatedHub.Create();
            var sensor = SimulatedHub.ValueSensor(await SimulatedHub.ConnectAsync(manager));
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
            return (manager, sensor, streamed);
        }

        /// <summary>The (timestamp, value) pairs of a data type's column (pressure by default), read as the export reads them.</summary>
        private static List<(long, double)> ReadBack(SensorDataStorage.SensorDataBuffer buffer, Sensor sensor, string dataId = "p")
        {
            var col = sensor.DataDescriptors.FindIndex(d => d.Id == dataId);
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
            return read;
        }
    }
}
