/*
 * Checks stored-call playback end to end: a StoredCall is inspected into CallAudioInfo, which
 * feeds CallAudioPlayer, WaveformTrack or, through a file path, OggOpusSeekableReader. The player
 * runs against a silent output on the system clock, so tests wait on real time by polling through
 * WaitUntilAsync. Damage and truncation come from walking the Ogg page layout with PageOffsets and
 * editing the file bytes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Playback;

namespace torraVik.Tests.Core.Playback;

public sealed class CallAudioPlayerTests
{
    [Fact]
    public async Task StoredCall_PlaysPausesSeeksAndReachesTheEnd()
    {
        await using StoredCall call = await StoredCall.CreateAsync();
        CallAudioInfo info = await CallAudioInspector.InspectAsync(await call.LoadAsync(), CancellationToken.None);
        Assert.Equal(CallAudioAvailability.Available, info.Availability);
        Assert.Equal([AudioChannelKind.Microphone, AudioChannelKind.Loopback], info.Tracks.Select(track => track.Channel));

        await using CallAudioPlayer player = CreatePlayer();
        var states = new List<PlaybackState>();
        // The handler and the final wait both lock the list, since the test reads it while state
        // changes are being added.
        player.StateChanged += state => { lock (states) { states.Add(state); } };
        await player.OpenAsync(info, CancellationToken.None);
        Assert.Equal(PlaybackState.Ready, player.State);
        Assert.Equal(StoredCall.Length, player.Duration);

        await player.PlayAsync();
        await WaitUntilAsync(() => player.Position >= TimeSpan.FromMilliseconds(200));
        await player.PauseAsync();
        TimeSpan paused = player.Position;
        Assert.InRange(paused, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(2));
        await Task.Delay(100);
        Assert.Equal(paused, player.Position);

        // Seeking while paused moves the position exactly and leaves the state Paused, so the seek
        // adds no entry to the state list.
        await player.SeekAsync(TimeSpan.FromSeconds(2.6));
        Assert.Equal(TimeSpan.FromSeconds(2.6), player.Position);
        Assert.Equal(PlaybackState.Paused, player.State);
        await player.PlayAsync();
        // Смена состояния рассылается после освобождения команды: ждётся само событие конца.
        await WaitUntilAsync(() => { lock (states) { return states[^1] == PlaybackState.Ended; } });
        Assert.Equal(player.Duration, player.Position);
        Assert.Equal(PlaybackProblem.None, player.Problem);
        // Two PlayAsync calls give two Playing entries; the pause adds Paused, the seek adds
        // nothing and reaching the end adds Ended.
        Assert.Equal(
            [PlaybackState.Opening, PlaybackState.Ready, PlaybackState.Playing, PlaybackState.Paused, PlaybackState.Playing, PlaybackState.Ended],
            states);
        Assert.Equal((2, 1), (player.Statistics.Plays, player.Statistics.Seeks));
    }

    [Fact]
    public async Task DamagedAudio_StopsAtTheBreakAndIsReportedAsDamaged()
    {
        await using StoredCall call = await StoredCall.CreateAsync();
        // Порча тела страницы второй секунды: начало и хвост файла целы, регистрация — «полный файл».
        DamagePage(call.PathOf(AudioChannelKind.Loopback), pageIndex: 3);
        // Inspection still reports the audio as available, so the damage must surface during
        // playback.
        CallAudioInfo info = await CallAudioInspector.InspectAsync(await call.LoadAsync(), CancellationToken.None);
        Assert.Equal(CallAudioAvailability.Available, info.Availability);

        await using CallAudioPlayer player = CreatePlayer();
        await player.OpenAsync(info, CancellationToken.None);
        // Starting at 0.6 s puts the break a few tenths ahead; playback must stop there with the
        // position equal to DamagedAt, between 0.9 and 1 s.
        await player.SeekAsync(TimeSpan.FromSeconds(0.6));
        await player.PlayAsync();
        await WaitUntilAsync(() => player.Problem == PlaybackProblem.AudioDamaged);
        await WaitUntilAsync(() => player.State == PlaybackState.Paused);
        Assert.NotNull(player.DamagedAt);
        Assert.InRange(player.DamagedAt!.Value, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(1));
        Assert.Equal(player.DamagedAt, player.Position);

        // Файл, который не Ogg Opus вовсе, плеер не открывает: звук повреждён.
        File.WriteAllBytes(call.PathOf(AudioChannelKind.Microphone), new byte[4096]);
        await using CallAudioPlayer second = CreatePlayer();
        // The info from before the overwrite is reused, so the player meets the broken microphone
        // file while opening and ends Failed.
        await second.OpenAsync(info, CancellationToken.None);
        Assert.Equal((PlaybackState.Failed, PlaybackProblem.AudioDamaged), (second.State, second.Problem));
    }

    [Fact]
    public async Task Waveform_ShowsTheToneOfEachChannelWhereItSounds()
    {
        await using StoredCall call = await StoredCall.CreateAsync();
        CallAudioInfo info = await CallAudioInspector.InspectAsync(await call.LoadAsync(), CancellationToken.None);

        var bars = new Dictionary<AudioChannelKind, float[]>();
        foreach (CallAudioTrack track in info.Tracks)
        {
            using WaveformTrack waveform = WaveformTrack.Start(track, CancellationToken.None);
            // Waveform buckets fill in the background; Completion is awaited with a 10 s limit.
            await waveform.Completion.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(waveform.IsComplete);
            Assert.Equal((30, 30), (waveform.BucketCount, waveform.Filled));
            var columns = new float[6];
            // Six columns over the 3 s call give 0.5 s each, so the microphone tone in second 0
            // fills columns 0 and 1, and the loopback tone in second 1 fills columns 2 and 3.
            waveform.CopyBars(columns, TimeSpan.Zero, StoredCall.Length);
            bars[track.Channel] = columns;
        }

        // По полсекунды на столбец. Тон −6 дБFS даёт 0,9 шкалы от −60 дБFS, тишина вдали от тона — ноль.
        Assert.All(bars[AudioChannelKind.Microphone][..2], bar => Assert.InRange(bar, 0.85f, 0.95f));
        // Columns next to a tone edge (microphone 2, loopback 1 and 4) are left unchecked. The 0.9
        // comes from 20·log10(0.5) ≈ −6 dB and (−6 + 60) / 60 = 0.9.
        Assert.All(bars[AudioChannelKind.Microphone][3..], bar => Assert.InRange(bar, 0f, 0.05f));
        Assert.InRange(bars[AudioChannelKind.Loopback][0], 0f, 0.05f);
        Assert.All(bars[AudioChannelKind.Loopback][2..4], bar => Assert.InRange(bar, 0.85f, 0.95f));
        Assert.InRange(bars[AudioChannelKind.Loopback][5], 0f, 0.05f);
    }

    [Fact]
    public async Task SeekableReader_SeeksToTheSameSamplesAndTellsATruncatedFile()
    {
        await using StoredCall call = await StoredCall.CreateAsync();
        string path = call.PathOf(AudioChannelKind.Microphone);
        float[] whole;
        using (var reader = OggOpusSeekableReader.Open(path))
        {
            // 48 000 samples over 3 s is 16 000 per second, the rate the stored tone was built
            // for.
            Assert.Equal((48_000L, true, StoredCall.Length), (reader.TotalSamples, reader.IsComplete, reader.Duration));
            whole = ReadAll(reader, (int)reader.TotalSamples);
            Assert.Equal(0, reader.Read(new float[16]));

            // Сдвиг даже на сэмпл дал бы расхождение тона 0,08; после предкрутки декодер сходится к сплошному чтению.
            foreach ((long target, int settle) in new[] { (320L, 0), (11_111L, 1_600), (40_000L, 1_600) })
            {
                reader.Seek(target);
                // Each check reads settle + 1 000 samples; the largest case, 40 000 + 1 600 + 1
                // 000 = 42 600, still fits within 48 000.
                float[] part = ReadAll(reader, settle + 1_000);
                // Samples after the settle are compared with the same positions of the full read:
                // for target 11 111 and settle 1 600, part[1600] is compared with whole[12 711].
                float difference = part.Skip(settle).Select((sample, i) => Math.Abs(sample - whole[target + settle + i])).Max();
                Assert.True(difference < 0.01f, $"Переход к {target}: расхождение {difference}");
            }
        }

        // Файл без страницы конца: длина — всё, что декодируется, и файл не полный.
        byte[] data = File.ReadAllBytes(path);
        string truncated = Path.Combine(call.AudioDirectory, "cut.opus");
        // Cutting at the second-to-last page start plus 40 bytes keeps only a fragment of that
        // page and drops the last page entirely.
        File.WriteAllBytes(truncated, data[..(PageOffsets(data)[^2] + 40)]);
        using (var reader = OggOpusSeekableReader.Open(truncated))
        {
            Assert.False(reader.IsComplete);
            Assert.InRange(reader.TotalSamples, 31_000, 32_000);
        }
    }

    /// <summary>
    /// Each player gets its own silent output from the factory and runs on the system clock.
    /// </summary>
    private static CallAudioPlayer CreatePlayer() =>
        new(() => new SilentPlaybackOutput(TimeProvider.System), TimeProvider.System, NullLoggerFactory.Instance);

    /// <summary>
    /// Read may return fewer samples than asked, so it is called until the buffer is full or it
    /// returns 0; a stream that runs short then fails the count check.
    /// </summary>
    private static float[] ReadAll(OggOpusSeekableReader reader, int count)
    {
        var samples = new float[count];
        int filled = 0;
        int read;
        while (filled < count && (read = reader.Read(samples.AsSpan(filled))) > 0)
        {
            filled += read;
        }

        Assert.Equal(count, filled);
        return samples;
    }

    /// <summary>
    /// Walks Ogg pages from offset 0. Each page has a 27-byte header whose byte 26 is the segment
    /// count, then a segment table whose entries sum to the body length. With segments 255, 255 and
    /// 10, the body is 520 and the next page starts 27 + 3 + 520 = 550 bytes further. The walk
    /// stops at an offset lacking "OggS" or with fewer than 27 bytes left.
    /// </summary>
    private static List<int> PageOffsets(byte[] data)
    {
        var offsets = new List<int>();
        for (int offset = 0; offset + 27 <= data.Length && data.AsSpan(offset, 4).SequenceEqual("OggS"u8);)
        {
            offsets.Add(offset);
            int segments = data[offset + 26];
            int body = 0;
            for (int i = 0; i < segments; i++)
            {
                body += data[offset + 27 + i];
            }

            offset += 27 + segments + body;
        }

        return offsets;
    }

    /// <summary>
    /// Flips bits in the sixth body byte of the chosen page and leaves its header and segment table
    /// untouched, so the page layout still parses.
    /// </summary>
    private static void DamagePage(string path, int pageIndex)
    {
        byte[] data = File.ReadAllBytes(path);
        int page = PageOffsets(data)[pageIndex];
        int bodyStart = page + 27 + data[page + 26];
        data[bodyStart + 5] ^= 0x5A;
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Polls every 10 ms and fails the test once 10 s pass without the condition holding.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Условие не наступило за 10 с.");
            await Task.Delay(10);
        }
    }
}
