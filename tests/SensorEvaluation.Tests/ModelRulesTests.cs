using SensorEvaluation.Models;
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
    }
}
