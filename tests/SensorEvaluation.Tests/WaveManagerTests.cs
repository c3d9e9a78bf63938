/*
 * Feeds the same 24-bit stereo packet to a WaveManager four times, with recording on only for the
 * middle two. It then saves a WAV file and checks the 44-byte PCM header fields, and checks that
 * the data holds just those two packets.
 */
using System;
using System.IO;
using SensorEvaluation.Business;
using Xunit;

public class WaveManagerTests
{
    [Fact]
    public void Save_WritesPcmHeaderAndOnlyWhatWasAddedWhileRecording()
    {
        var wave = new WaveManager(AudioBitDepth.DEPTH_24_BIT, 48000, 2);
        var packet = AudioDecoderTests.Packet(0x123456, -2, 3, 4);
        wave.AddSamples(packet, 8, packet.Length);
        wave.IsRecording = true;
        wave.AddSamples(packet, 8, packet.Length);
        wave.AddSamples(packet, 8, packet.Length);
        wave.IsRecording = false;
        wave.AddSamples(packet, 8, packet.Length);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");

        wave.Save(path);

        var wav = File.ReadAllBytes(path);
        File.Delete(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(1, BitConverter.ToInt16(wav, 20));        // PCM
        Assert.Equal(2, BitConverter.ToInt16(wav, 22));        // channels
        Assert.Equal(48000, BitConverter.ToInt32(wav, 24));    // sample rate
        Assert.Equal(24, BitConverter.ToInt16(wav, 34));       // bits per sample
        // Two recorded packets times four samples times 3 bytes gives 24, which is the data chunk
        // size stored at offset 40.
        Assert.Equal(2 * 4 * 3, BitConverter.ToInt32(wav, 40)); // two packets of four 3-byte samples
        // The sample data starts right after the 44-byte header.
        Assert.Equal(44 + 2 * 4 * 3, wav.Length);
        // 0x123456 is written little-endian as 56 34 12, and -2 as 24-bit two's complement is FE
        // FF FF.
        Assert.Equal(new byte[] { 0x56, 0x34, 0x12, 0xFE, 0xFF, 0xFF }, wav[44..50]);
    }
}
