/*
 * Checks that PullWaveProvider fills the part of the buffer the source function did not write with
 * silence. A throwing source becomes a fully silent buffer with the error counted. Delivered
 * frames are counted across both reads, and the format reports 16 kHz.
 */
using System.Runtime.InteropServices;
using torraVik.Windows.Playback;

namespace torraVik.Tests.Windows.Playback;

public sealed class PullWaveProviderTests
{
    [Fact]
    public void Fills_what_the_source_left_with_silence_and_turns_a_failing_source_into_counted_silence()
    {
        var fail = false;
        var provider = new PullWaveProvider(destination =>
        {
            if (fail)
            {
                // The failing source writes 0.5 before throwing, and the read must still return
                // all zeros.
                destination.Fill(0.5f);
                throw new InvalidOperationException("сбой источника");
            }

            destination[..3].Fill(0.25f);
            return 3;
        });
        var buffer = new byte[8 * sizeof(float)];
        // The 0xFF fill exposes any bytes the read failed to overwrite.
        buffer.AsSpan().Fill(0xFF);

        Assert.Equal(buffer.Length, provider.Read(buffer));
        Assert.Equal([0.25f, 0.25f, 0.25f, 0, 0, 0, 0, 0], MemoryMarshal.Cast<byte, float>(buffer).ToArray());

        fail = true;
        Assert.Equal(buffer.Length, provider.Read(buffer));
        Assert.All(MemoryMarshal.Cast<byte, float>(buffer).ToArray(), sample => Assert.Equal(0f, sample));
        Assert.Equal(1, provider.ErrorCount);
        // Two reads of 8 floats each give 16 frames, the silent ones included, so each float is
        // one frame.
        Assert.Equal(16, provider.DeliveredFrames);
        Assert.Equal(16000, provider.WaveFormat.SampleRate);
    }
}
