using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class ModelRulesTests
    {
        [Theory]
        [InlineData("7:4", 0, 4)]
        [InlineData("3", 4, 1)]
        public void BitsGroup_StartCountsFromTheLeftAndLenghtSpansTheBits(string bits, int start, int lenght)
        {
            var group = new BitsGroup { Bits = bits, RegisterLenght = 8 };

            Assert.Equal(start, group.Start);
            Assert.Equal(lenght, group.Lenght);
        }

        [Fact]
        public void Sensor_KeepsTheValuesAddedPerDataId()
        {
            var sensor = new Sensor();
            sensor.AddValue("t", 21.5, 1);
            sensor.AddValue("t", 19.0, 2);

            Assert.Equal(new[] { 21.5, 19.0 }, sensor.GetValueList("t"));
            Assert.Equal(19.0, sensor.GetMin("t"));
        }
    }
}
