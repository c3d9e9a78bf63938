using System.Collections.Generic;

namespace SensorEvaluation.Business
{
    /// <summary>
    /// The decoded samples of one audio packet, both channels, with their timestamps in ms.
    /// </summary>
    public class AudioSamples
    {
        public AudioSamples(IEnumerable<double> timestamps, IEnumerable<double> samplesLeft, IEnumerable<double> samplesRight)
        {
            this.Timestamps = timestamps;
            this.SamplesLeft = samplesLeft;
            this.SamplesRight = samplesRight;
        }

        public IEnumerable<double> Timestamps { get; }

        public IEnumerable<double> SamplesLeft { get; }

        public IEnumerable<double> SamplesRight { get; }
    }
}
