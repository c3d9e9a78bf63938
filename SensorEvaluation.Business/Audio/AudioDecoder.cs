using System;

namespace SensorEvaluation.Business
{
    /// <summary>
    /// Decodes the hub's binary audio packets: an 8-byte header, then chunks of little-endian samples,
    /// left-aligned in their chunk and interleaved left/right, sampled at 48 kHz.
    /// </summary>
    public class AudioDecoder
    {
        private const int HeaderSize = 8;
        private const double SampleRate = 48000;

        private readonly int _bitDepth;
        private readonly int _chunkSize;
        private long _frameCount;

        public AudioDecoder(AudioBitDepth bitDepth, int chunkSize = 4, bool isNormalizing = true)
        {
            this._bitDepth = (int)bitDepth;
            this._chunkSize = chunkSize;
            this.IsNormalizing = isNormalizing;
        }

        /// <summary>
        /// Whether the samples are scaled to [-1, 1]; otherwise they are the signed sample values.
        /// </summary>
        public bool IsNormalizing { get; set; }

        /// <summary>
        /// Decodes a packet; the timestamps go on from where the previous packet ended.
        /// </summary>
        public AudioSamples Decode(byte[] packet)
        {
            var frames = (packet.Length - HeaderSize) / (2 * this._chunkSize);
            var timestamps = new double[frames];
            var left = new double[frames];
            var right = new double[frames];
            var scale = this.IsNormalizing ? Math.Pow(2, this._bitDepth - 1) : 1;
            for (var i = 0; i < frames; i++)
            {
                var offset = HeaderSize + 2 * i * this._chunkSize;
                timestamps[i] = this._frameCount++ * 1000 / SampleRate;
                left[i] = this.ReadSample(packet, offset) / scale;
                right[i] = this.ReadSample(packet, offset + this._chunkSize) / scale;
            }
            return new AudioSamples(timestamps, left, right);
        }

        private int ReadSample(byte[] packet, int chunkOffset)
        {
            // the sample fills the chunk's top bits; the arithmetic shift keeps its sign
            return BitConverter.ToInt32(packet, chunkOffset + this._chunkSize - 4) >> (32 - this._bitDepth);
        }
    }
}
