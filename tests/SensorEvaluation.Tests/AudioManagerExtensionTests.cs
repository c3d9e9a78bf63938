using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Communications.ApplicationLayer.Audio;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class AudioManagerExtensionTests
    {
        private static readonly ISensorHubManager Hub = null;

        [Fact]
        public void DbConversions_GiveTheHubsValues()
        {
            Assert.Equal(1 << 20, Hub.DbToMixerValue(0));
            Assert.Equal(104858, Hub.DbToMixerValue(-20));
            Assert.Equal(0, Hub.MixerToDbValue(1 << 20), 9);
            Assert.Equal(0, Hub.MixerToDbValue((1 << 20) + (1 << 24)), 9);
            Assert.Equal(-130, Hub.MixerToDbValue(0));
            Assert.Equal(-7, Hub.DbToAnalogGainValue(-3.5));
            Assert.Equal(-3.5, Hub.AnalogGainToDbValue(-7));
            Assert.Equal(52, Hub.DbToDigitalGainValue(6));
            Assert.Equal(6, Hub.DigitalGainToDbValue(52));
        }

        [Theory]
        [InlineData("MixerLeft", -20.5, -20.5, 1e-4)]
        [InlineData("GainAnalog", 3.3, 3.0, 1e-9)]
        [InlineData("GainDigital", -10.0, -10.0, 1e-9)]
        [InlineData("Unknown", -10.0, 0.0, 1e-9)]
        public void ConvertDbToRealdbValue_RoundTripsToTheStepTheHubCanSet(string group, double db, double real, double precision)
        {
            Assert.InRange(Hub.ConvertDbToRealdbValue(group, db), real - precision, real + precision);
        }
    }
}
