/*
 * Loads a recorded diarization track and lays out its blocks in one float array with zero gaps
 * between them. Load scans the file, then returns a skip reason instead of input when there are no
 * blocks or the speech is too long. Otherwise it sizes the array, computes each block's offset,
 * clears the gaps and has the file fill the blocks. A missing file or directory becomes
 * AudioMissing, and I/O, access or format errors become AudioUnreadable. LoadAsync runs the same
 * work on the thread pool.
 */
using System.Buffers;
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization;

/// <summary>
/// Input is set with SkipReason None, or Input is null with the skip reason; Speech is the total
/// block duration, and zero when there is no speech.
/// </summary>
internal readonly record struct DiarizationInputLoad(
    DiarizationInput? Input,
    DiarizationReason SkipReason,
    TimeSpan Speech);

// Вход разметки: блоки звука собеседников подряд в одном float-массиве, между
// блоками GapSamples нулей; Offsets — начало каждого блока в массиве.
internal sealed class DiarizationInput
{
    // 8000 нулей между блоками (0,5 с).
    public const int GapSamples = 8_000;

    internal DiarizationInput(
        float[] samples, IReadOnlyList<DiarizationAudioBlock> blocks, int[] offsets, long speechSamples)
    {
        Samples = samples;
        Blocks = blocks;
        Offsets = offsets;
        SpeechSamples = speechSamples;
    }

    public float[] Samples { get; }
    public IReadOnlyList<DiarizationAudioBlock> Blocks { get; }
    public int[] Offsets { get; }
    public long SpeechSamples { get; }
    public TimeSpan Speech => ToTime(SpeechSamples);

    /// <summary>
    /// The token is also passed to Task.Run, so a token cancelled before the work starts cancels
    /// the task without loading.
    /// </summary>
    public static Task<DiarizationInputLoad> LoadAsync(
        string audioPath, TimeSpan maxInput, long? sessionId, CancellationToken cancellationToken)
        => Task.Run(() => Load(audioPath, maxInput, sessionId, cancellationToken), cancellationToken);

    internal static DiarizationInputLoad Load(
        string audioPath, TimeSpan maxInput, long? sessionId, CancellationToken cancellationToken)
    {
        DiarizationAudioFile file = Scan(audioPath, sessionId);
        IReadOnlyList<DiarizationAudioBlock> blocks = file.Blocks;
        if (blocks.Count == 0)
        {
            // Нет ни одного целого блока: у обрезанного или повреждённого файла это
            // ошибка, у пустого — отсутствие речи.
            return file.Truncated || file.Corrupted
                ? throw new DiarizationException(
                    DiarizationErrorCode.AudioUnreadable, sessionId,
                    "Звук собеседников для разметки повреждён: в нём нет ни одного целого блока.")
                : new DiarizationInputLoad(null, DiarizationReason.NoRemoteSpeech, TimeSpan.Zero);
        }

        long speechSamples = 0;
        foreach (DiarizationAudioBlock block in blocks) speechSamples += block.Samples;
        // maxInput is turned into samples: 2 h is 72,000,000,000 ticks, divided by 625 this gives
        // 115,200,000 samples.
        if (speechSamples > ToSamples(maxInput))
            return new DiarizationInputLoad(null, DiarizationReason.TooLong, ToTime(speechSamples));
        // Длина входа с зазорами считается в long и проверяется до выделения массива.
        long length = InputLength(speechSamples, blocks.Count);
        // Gaps count against the array limit but not against maxInput: 230,000,000 speech samples
        // in 51 blocks add 50 × 8,000 gap samples, which gives exactly 230,400,000, and that is
        // still allowed.
        if (length > DiarizationOptions.MaxInputLimitSamples)
            return new DiarizationInputLoad(null, DiarizationReason.TooLong, ToTime(speechSamples));

        // Массив не обнуляется: зазоры между блоками очищаются явно, блоки
        // заполняет ReadSamples.
        float[] samples = GC.AllocateUninitializedArray<float>((int)length);
        var offsets = new int[blocks.Count];
        int position = 0;
        // For blocks of 100 and 200 samples the offsets are 0 and 8,100, the gap fills 100…8,099,
        // and the total of 8,300 matches InputLength(300, 2).
        for (int index = 0; index < blocks.Count; index++)
        {
            if (index > 0)
            {
                samples.AsSpan(position, GapSamples).Clear();
                position += GapSamples;
            }

            offsets[index] = position;
            position += blocks[index].Samples;
        }

        try
        {
            // Only I/O and access errors are wrapped; cancellation and other exceptions propagate
            // unchanged.
            file.ReadSamples(samples, offsets, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(sessionId, exception);
        }

        return new DiarizationInputLoad(
            new DiarizationInput(samples, blocks, offsets, speechSamples),
            DiarizationReason.None,
            ToTime(speechSamples));
    }

    /// <summary>
    /// There is one gap fewer than there are blocks, so a single block has no gap; the long cast
    /// keeps the product from overflowing int.
    /// </summary>
    internal static long InputLength(long speechSamples, int blocks)
        => speechSamples + GapSamples * (long)(blocks - 1);

    /// <summary>
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so their
    /// filter has to come before the general I/O filter for AudioMissing to be reported.
    /// </summary>
    private static DiarizationAudioFile Scan(string audioPath, long? sessionId)
    {
        try
        {
            return DiarizationAudioFile.Scan(audioPath);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new DiarizationException(
                DiarizationErrorCode.AudioMissing, sessionId,
                "Звука собеседников для разметки нет: он стёрт, не записывался или удалён.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            throw Unreadable(sessionId, exception);
        }
    }

    private static DiarizationException Unreadable(long? sessionId, Exception inner) => new(
        DiarizationErrorCode.AudioUnreadable, sessionId,
        "Звук собеседников для разметки не читается: " + inner.Message, inner);

    // Отсчёт при 16 кГц — 625 тиков (62,5 мкс).
    private static long ToSamples(TimeSpan time) => time.Ticks / 625;
    /// <summary>
    /// ToSamples truncates, so a partial sample at the end of a TimeSpan is dropped.
    /// </summary>
    private static TimeSpan ToTime(long samples) => TimeSpan.FromTicks(samples * 625);
}
