/*
 * Builds diarization input from a stored Ogg Opus channel recording. Each claimed utterance, taken
 * in start order, is placed on the stored audio timeline, clipped to the audio length and turned
 * into a block. Load refuses input with no blocks or too much speech. It then copies every block
 * into one buffer with a fixed gap between neighbours. Missing or unreadable files raise
 * DiarizationException, while limit breaches return a DiarizationInputLoad with no input and a
 * reason.
 */
using torraVik.Core.Audio;
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization;

/// <summary>
/// Вход разметки из сохранённого звука созвона: отрезки реплик канала вырезаются из файла Ogg Opus
/// и складываются подряд, как блоки рабочего звука (<see cref="DiarizationInput"/>).
/// </summary>
internal static class StoredAudioSlices
{
    /// <summary>
    /// At 16 kHz this converts milliseconds to samples, and TicksPerMillisecond / 16 gives 625
    /// ticks per sample for TimeSpan conversions.
    /// </summary>
    private const int SamplesPerMillisecond = 16;

    /// <summary>Читает отрезки реплик <paramref name="utterances"/> из файла <paramref name="audioPath"/>.</summary>
    /// <param name="audioPath">Сохранённый звук канала.</param>
    /// <param name="duration">Длительность звука, записанная в хранилище.</param>
    /// <param name="utterances">Реплики канала.</param>
    /// <param name="maxInput">Предел речи для разметки.</param>
    /// <param name="sessionId">Сессия — для сообщений об ошибке.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <exception cref="DiarizationException">Файла нет или он не читается.</exception>
    public static Task<DiarizationInputLoad> LoadAsync(
        string audioPath,
        TimeSpan duration,
        IReadOnlyList<ClaimedUtterance> utterances,
        TimeSpan maxInput,
        long sessionId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(audioPath);
        ArgumentNullException.ThrowIfNull(utterances);
        // Passing the token to Task.Run cancels the task without running Load if cancellation is
        // already requested.
        return Task.Run(() => Load(audioPath, duration, utterances, maxInput, sessionId, cancellationToken), cancellationToken);
    }

    private static DiarizationInputLoad Load(
        string audioPath,
        TimeSpan duration,
        IReadOnlyList<ClaimedUtterance> utterances,
        TimeSpan maxInput,
        long sessionId,
        CancellationToken cancellationToken)
    {
        OggOpusSeekableReader reader = Open(audioPath, sessionId);
        using (reader)
        {
            // Stored duration in samples, e.g. 10 s = 100,000,000 ticks / 625 = 160,000; the
            // smaller of this and the decoded total bounds every block end.
            long audioSamples = Math.Min(reader.TotalSamples, duration.Ticks / (TimeSpan.TicksPerMillisecond / SamplesPerMillisecond));
            var blocks = new List<DiarizationAudioBlock>(utterances.Count);
            long speechSamples = 0;
            // Sequence breaks ties, so utterances with equal starts keep a fixed order, and with
            // it a fixed block and offset order.
            foreach (ClaimedUtterance utterance in utterances.OrderBy(item => item.StartMs).ThenBy(item => item.Sequence))
            {
                // An utterance whose start has no place on the stored timeline gets no block.
                if (StoredAudioTimeline.PositionOf(TimeSpan.FromMilliseconds(utterance.StartMs), duration) is not { } position)
                {
                    continue;
                }

                long start = (long)position.TotalMilliseconds * SamplesPerMillisecond;
                // Example: a start placed at 1500 ms gives 24,000; EndMs 2000 gives 32,000, so the
                // block is 8,000 samples unless the audio ends sooner.
                long end = Math.Min(utterance.EndMs * SamplesPerMillisecond, audioSamples);
                if (end <= start)
                {
                    continue;
                }

                // The checked cast throws OverflowException for a block beyond int range instead
                // of wrapping.
                blocks.Add(new DiarizationAudioBlock(utterance.Sequence, start, checked((int)(end - start)), 0));
                speechSamples += end - start;
            }

            if (blocks.Count == 0)
            {
                return new DiarizationInputLoad(null, DiarizationReason.NoRemoteSpeech, TimeSpan.Zero);
            }

            // Speech over the limit is refused before any allocation, and the result carries the
            // real speech time: 58,000,000 samples × 625 ticks is 3,625 s.
            if (speechSamples > maxInput.Ticks / (TimeSpan.TicksPerMillisecond / SamplesPerMillisecond))
            {
                return new DiarizationInputLoad(null, DiarizationReason.TooLong, ToTime(speechSamples));
            }

            long length = DiarizationInput.InputLength(speechSamples, blocks.Count);
            // A second limit applies to the joined length, which depends on the block count as
            // well as the speech.
            if (length > DiarizationOptions.MaxInputLimitSamples)
            {
                return new DiarizationInputLoad(null, DiarizationReason.TooLong, ToTime(speechSamples));
            }

            // New arrays start zeroed, so gaps between blocks are silence.
            var samples = new float[length];
            var offsets = new int[blocks.Count];
            int offset = 0;
            try
            {
                for (int index = 0; index < blocks.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (index > 0)
                    {
                        // Example with blocks of 8,000 and 4,000 samples: the offsets are 0 and
                        // 8,000 + GapSamples.
                        offset += DiarizationInput.GapSamples;
                    }

                    offsets[index] = offset;
                    DiarizationAudioBlock block = blocks[index];
                    reader.Seek(block.StartSample);
                    Span<float> target = samples.AsSpan(offset, block.Samples);
                    int filled = 0;
                    int count;
                    while (filled < target.Length && (count = reader.Read(target[filled..])) > 0)
                    {
                        filled += count;
                    }

                    // Непрочитанный хвост реплики остаётся тишиной.
                    offset += block.Samples;
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException)
            {
                // IO and decode failures while reading become AudioUnreadable; cancellation passes
                // through unchanged.
                throw Unreadable(sessionId, exception);
            }

            return new DiarizationInputLoad(
                new DiarizationInput(samples, blocks, offsets, speechSamples),
                DiarizationReason.None,
                ToTime(speechSamples));
        }
    }

    /// <summary>
    /// The missing-file filter must come first. FileNotFoundException and
    /// DirectoryNotFoundException derive from IOException, so otherwise they would be reported as
    /// unreadable.
    /// </summary>
    private static OggOpusSeekableReader Open(string audioPath, long sessionId)
    {
        try
        {
            return OggOpusSeekableReader.Open(audioPath);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new DiarizationException(
                DiarizationErrorCode.AudioMissing, sessionId,
                "Сохранённого звука для разметки нет: он удалён или не записывался.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            throw Unreadable(sessionId, exception);
        }
    }

    private static DiarizationException Unreadable(long sessionId, Exception inner) => new(
        DiarizationErrorCode.AudioUnreadable, sessionId,
        "Сохранённый звук для разметки не читается: " + inner.Message, inner);

    // Отсчёт при 16 кГц — 625 тиков (62,5 мкс).
    private static TimeSpan ToTime(long samples) => TimeSpan.FromTicks(samples * 625);
}
