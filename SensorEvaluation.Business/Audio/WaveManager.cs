using System.IO;
using System.Text;

namespace SensorEvaluation.Business
{
    /// <summary>
    /// Records the samples of audio packets and saves them as a PCM WAV file.
    /// </summary>
    public class WaveManager
    {
        private const int ChunkSize = 4;

        private readonly int _bitDepth;
        private readonly int _sampleRate;
        private readonly int _channels;
        private readonly MemoryStream _data = new MemoryStream();

        public WaveManager(AudioBitDepth bitDepth, int sampleRate, int channels)
        {
            this._bitDepth = (int)bitDepth;
            this._sampleRate = sampleRate;
            this._channels = channels;
        }

        public bool IsRecording { get; set; }

        /// <summary>
        /// While recording, adds the samples of a packet of length count whose chunks start at offset.
        /// </summary>
        public void AddSamples(byte[] raw, int offset, int count)
        {
            if (!this.IsRecording)
            {
                return;
            }
            var bytesPerSample = this._bitDepth / 8;
            for (var chunk = offset; chunk + ChunkSize <= count; chunk += ChunkSize)
            {
                // the sample is left-aligned: the chunk's top bytes
                this._data.Write(raw, chunk + ChunkSize - bytesPerSample, bytesPerSample);
            }
        }

        /// <summary>
        /// Writes the recorded samples as a PCM WAV file and starts the next recording empty.
        /// </summary>
        public void Save(string path)
        {
            var blockAlign = this._channels * this._bitDepth / 8;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write((int)(36 + this._data.Length));
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)this._channels);
                writer.Write(this._sampleRate);
                writer.Write(this._sampleRate * blockAlign);
                writer.Write((short)blockAlign);
                writer.Write((short)this._bitDepth);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write((int)this._data.Length);
                this._data.WriteTo(writer.BaseStream);
            }
            this._data.SetLength(0);
        }
    }
}
