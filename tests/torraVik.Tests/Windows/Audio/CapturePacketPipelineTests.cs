/*
 * Feeds raw capture buffers into the packet pipeline and records what reaches a sink. The first
 * test goes through RecorderEvents and checks stereo 16-bit to mono float conversion, flag
 * mapping, and how partial, empty, refused and post-retire buffers are handled, plus the counters.
 * The second test calls Process directly and checks that 48 kHz float input is resampled to about
 * 16 kHz.
 */
using NAudio.CoreAudioApi;
using torraVik.Core.Audio;
using torraVik.Core.Audio.Capture;
using torraVik.Core.Transcription;
using torraVik.Windows.Audio;

namespace torraVik.Tests.Windows.Audio;

public sealed class CapturePacketPipelineTests
{
    [Fact]
    public void Engine_packets_reach_the_sink_as_mono_16_kHz_with_their_flags_and_are_counted()
    {
        var sink = new RecordingSink();
        // 16-bit stereo at 16 kHz: each frame is 4 bytes and no resampling is needed.
        var format = new CaptureFormat(SampleEncoding.Pcm16, 16000, 2);
        var events = new RecorderEvents(new CapturePacketPipeline(sink, format), _ => { }, new CaptureDiagnostics(new StuckThreadRegistry()));

        // Two frames: (16384, -16384) averages to 0, and (8192, 8192) to 8192, which is 8192/32768
        // = 0.25 of full scale, giving [0, 0.25].
        events.OnData(Pcm16(16384, -16384, 8192, 8192), AudioClientBufferFlags.None, 0, 1_000);
        // The frame is marked silent, so its nonzero samples arrive as 0, and both buffer flags
        // carry over to the packet flags.
        events.OnData(Pcm16(100, 100), AudioClientBufferFlags.Silent | AudioClientBufferFlags.TimestampError, 0, 2_000);
        // Three bytes is not a whole 4-byte frame, and no packet is expected from this buffer.
        events.OnData(new byte[3], AudioClientBufferFlags.None, 0, 3_000);
        events.OnData([], AudioClientBufferFlags.None, 0, 4_000);
        // The sink now refuses writes, but RecordingSink stores the packet before answering, so
        // the 5000 packet still appears in the expected list.
        sink.Accept = false;
        events.OnData(Pcm16(0, 0), AudioClientBufferFlags.None, 0, 5_000);
        // After Retire the 6000 buffer never reaches the sink.
        events.Retire();
        events.OnData(Pcm16(0, 0), AudioClientBufferFlags.None, 0, 6_000);

        Assert.Equal(
            [([0f, 0.25f], 1_000L, AudioPacketFlags.None), ([0f], 2_000L, AudioPacketFlags.Silent | AudioPacketFlags.TimestampError), ([0f], 5_000L, AudioPacketFlags.None)],
            sink.Packets.Select(p => (p.Samples, p.Timestamp, p.Flags)).ToArray(),
            new PacketComparer());
        // The whole counters record is compared at once, so any change in how buffers are
        // classified shows up here.
        Assert.Equal(new CapturePacketCounters(5, 1, 1, 2, 1, 1, 0), events.Pipeline.Counters);
    }

    [Fact]
    public void A_mixer_rate_is_resampled_to_16_kHz()
    {
        var sink = new RecordingSink();
        var pipeline = new CapturePacketPipeline(sink, new CaptureFormat(SampleEncoding.Float32, 48000, 1));
        // 480 mono float samples at 48 kHz is 10 ms; 100 packets make one second, which at 16 kHz
        // is 16000 samples.
        var packet = new byte[480 * sizeof(float)];

        for (var i = 0; i < 100; i++)
        {
            pipeline.Process(packet, 0, i);
        }

        var produced = sink.Packets.Sum(p => p.Samples.Length);
        // Up to 400 samples may still be held by the resampler, but producing more than 16000
        // fails.
        Assert.InRange(produced, 16000 - 400, 16000);
    }

    /// <summary>
    /// BitConverter writes each sample in the machine's byte order.
    /// </summary>
    private static byte[] Pcm16(params short[] samples) =>
        samples.SelectMany(sample => BitConverter.GetBytes(sample)).ToArray();

    /// <summary>
    /// Float arrays compare by reference, so samples are compared element by element. The hash uses
    /// only the timestamp, which equal items always share.
    /// </summary>
    private sealed class PacketComparer : IEqualityComparer<(float[] Samples, long Timestamp, AudioPacketFlags Flags)>
    {
        public bool Equals((float[] Samples, long Timestamp, AudioPacketFlags Flags) x, (float[] Samples, long Timestamp, AudioPacketFlags Flags) y) =>
            x.Samples.SequenceEqual(y.Samples) && x.Timestamp == y.Timestamp && x.Flags == y.Flags;

        public int GetHashCode((float[] Samples, long Timestamp, AudioPacketFlags Flags) obj) => obj.Timestamp.GetHashCode();
    }

    private sealed class RecordingSink : IAudioSink
    {
        public List<(float[] Samples, long Timestamp, AudioPacketFlags Flags)> Packets { get; } = [];

        public bool Accept { get; set; } = true;

        /// <summary>
        /// Every packet is recorded before Accept is returned, so refused writes also appear in
        /// Packets.
        /// </summary>
        public bool TryWriteAudio(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags)
        {
            Packets.Add((samples.ToArray(), timestamp100ns, flags));
            return Accept;
        }

        public ValueTask WriteAudioAsync(ReadOnlyMemory<float> samples, long timestamp100ns, AudioPacketFlags flags, CancellationToken cancellationToken) =>
            ValueTask.CompletedTask;

        public void ReportStatus(AudioSourceStatus status)
        {
        }

        public void ReportWarning(PipelineWarningCode code, string message)
        {
        }

        public void ReportCompleted(Exception? error)
        {
        }
    }
}
