using System;
using System.Linq;
using SensorEvaluation.Business;
using Xunit;

public class AudioDecoderTests
{
    // 8-byte header, then left/right 24-bit samples left-aligned in 4-byte little-endian chunks
    internal static byte[] Packet(params int[] samples)
    {
        var packet = new byte[8 + 4 * samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            BitConverter.GetBytes(samples[i] << 8).CopyTo(packet, 8 + 4 * i);
        }
        return packet;
    }

    [Fact]
    public void Decode_GivesLeftAndRightSamples_NormalizedOrNot_WithTimestampsGoingOnAcrossPackets()
    {
        var decoder = new AudioDecoder(AudioBitDepth.DEPTH_24_BIT, 4, isNormalizing: false);
        var packet = Packet(8388607, -8388608, 1, -1);

        var raw = decoder.Decode(packet);
        Assert.Equal(new double[] { 8388607, 1 }, raw.SamplesLeft);
        Assert.Equal(new double[] { -8388608, -1 }, raw.SamplesRight);

        decoder.IsNormalizing = true;
        var normalized = decoder.Decode(packet);
        Assert.Equal(new[] { 8388607 / 8388608.0, 1 / 8388608.0 }, normalized.SamplesLeft);
        Assert.Equal(new[] { -1.0, -1 / 8388608.0 }, normalized.SamplesRight);

        // 48 kHz: one frame every 1/48 ms, and the second packet goes on where the first ended
        Assert.Equal(new[] { 0, 1 / 48.0, 2 / 48.0, 3 / 48.0 }, raw.Timestamps.Concat(normalized.Timestamps));
    }
}
