/*
 * Starts a simulated Sound sensor with a binary descriptor and waits up to two seconds for its
 * first binary package, then checks the package's layout for each bit depth. The 1024-byte package
 * is cut into chunks of the given size. The value bytes must sit at the start of each chunk when
 * right-aligned, or at its end when left-aligned. Every other byte must be zero.
 */
using System.Linq;
using System.Threading.Tasks;
using SensorEvaluation.Communications.Simulation;
using SensorEvaluation.Models.SensorHubModels;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class SensorSimulationTests
    {
        [Theory]
        [InlineData(BitDepth.DEPTH_8BIT, 1, BinaryAlignment.RIGHT_ALIGNED)]
        [InlineData(BitDepth.DEPTH_16BIT, 2, BinaryAlignment.RIGHT_ALIGNED)]
        [InlineData(BitDepth.DEPTH_24BIT, 4, BinaryAlignment.LEFT_ALIGNED)]
        [InlineData(BitDepth.DEPTH_32BIT, 8, BinaryAlignment.RIGHT_ALIGNED)]
        public async Task BinaryPackage_HasAValueInEachChunkAtItsAlignment(BitDepth bitDepth, int chunkSize, BinaryAlignment alignment)
        {
            var sensor = new SensorSimulation("5", new DataDescriptor("s", "Sound", "d", ""), 0, 100,
                new BinaryDescriptor(bitDepth, chunkSize, 1024, alignment));
            // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread
            // that raises the event, and TrySetResult ignores every package after the first.
            var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            sensor.SensorBinaryDataReceived += (s, data) => received.TrySetResult(data);
            sensor.Start();
            // The two-second delay bounds the wait, so a sensor that never sends makes Assert.Same
            // fail instead of hanging the test; Stop runs before any assertion.
            var first = await Task.WhenAny(received.Task, Task.Delay(2000));
            sensor.Stop();
            Assert.Same(received.Task, first);
            var package = received.Task.Result;

            Assert.Equal(1024, package.Length);
            var valueSize = (int)bitDepth / 8;
            // For 24-bit values in 4-byte left-aligned chunks, valueSize is 3 and offset is 1, so
            // byte 0 is padding and bytes 1 to 3 hold the value. For 32-bit values in 8-byte
            // right-aligned chunks, the offset is 0 and bytes 4 to 7 must be zero.
            var offset = alignment == BinaryAlignment.LEFT_ALIGNED ? chunkSize - valueSize : 0;
            var chunks = Enumerable.Range(0, 1024 / chunkSize).Select(i => package.Skip(i * chunkSize).Take(chunkSize).ToArray()).ToList();
            // The bytes beside a value are zero; random values are seldom zero.
            Assert.All(chunks, c => Assert.All(c.Take(offset).Concat(c.Skip(offset + valueSize)), b => Assert.Equal(0, b)));
            // Fewer than an eighth of the values may be all zero; for 1-byte chunks that means
            // under 128 of the 1024 values.
            Assert.True(chunks.Count(c => c.Skip(offset).Take(valueSize).All(b => b == 0)) < chunks.Count / 8);
        }
    }
}
