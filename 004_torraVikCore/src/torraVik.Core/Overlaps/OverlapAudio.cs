/*
 * Two IOverlapAudio sources return the audio of one reply as exactly (endMs − startMs) × 16 float
 * samples. StoredOverlapAudio maps the reply's start to a position in an Ogg Opus loopback
 * recording and reads from there. WorkingOverlapAudio looks up the reply's block by sequence in a
 * diarization working file. Parts that cannot be read stay zero, which is silence, and read errors
 * become OverlapAudioException.
 */
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Playback;

namespace torraVik.Core.Overlaps;

/// <summary>Сбой доступа к готовому звуку созвона: файл исчез, прочитан не до конца или повреждён.</summary>
internal sealed class OverlapAudioException : Exception
{
    public OverlapAudioException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>Отрезок реплики в миллисекундах и число отсчётов 16 кГц.</summary>
internal static class OverlapAudioRange
{
    /// <summary>
    /// 16 samples per millisecond, for 16 kHz audio.
    /// </summary>
    public const int SamplesPerMillisecond = 16;

    /// <summary>Число отсчётов отрезка; пустой или слишком длинный отрезок станет ошибкой.</summary>
    public static int Samples(long startMs, long endMs)
    {
        // Computed in long, so the int.MaxValue check comes before the cast; for example,
        // 1000–1500 ms gives 8000 samples.
        var samples = (endMs - startMs) * SamplesPerMillisecond;
        if (endMs <= startMs || samples > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(endMs), "Отрезок звука пуст или слишком длинен.");
        }
        return (int)samples;
    }
}

/// <summary>
/// Звук созвона из сохранённого файла Ogg Opus.
/// </summary>
internal sealed class StoredOverlapAudio : IOverlapAudio
{
    private readonly OggOpusSeekableReader _reader;
    private readonly TimeSpan _fileDuration;

    private StoredOverlapAudio(OggOpusSeekableReader reader, TimeSpan fileDuration)
    {
        _reader = reader;
        _fileDuration = fileDuration;
    }

    public static StoredOverlapAudio Open(string loopbackPath, TimeSpan fileDuration)
    {
        try
        {
            return new StoredOverlapAudio(OggOpusSeekableReader.Open(loopbackPath), fileDuration);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            throw new OverlapAudioException($"Звук созвона не читается: {error.Message}", error);
        }
    }

    public float[] Read(long sequence, long startMs, long endMs)
    {
        var length = OverlapAudioRange.Samples(startMs, endMs);
        // A null position means the start lies beyond the recorded audio.
        var position = StoredAudioTimeline.PositionOf(TimeSpan.FromMilliseconds(startMs), _fileDuration)
            ?? throw new OverlapAudioException("Реплика начинается за концом звука созвона.");
        // The position is cut to whole milliseconds before conversion to samples.
        var startSample = (long)position.TotalMilliseconds * OverlapAudioRange.SamplesPerMillisecond;
        // The usable length is the smaller of the decoder's sample count and the file duration
        // converted from ticks (ticks × 16 / 10000).
        var durationSamples = Math.Min(_reader.TotalSamples, _fileDuration.Ticks * OverlapAudioRange.SamplesPerMillisecond / TimeSpan.TicksPerMillisecond);
        if (startSample >= durationSamples)
        {
            throw new OverlapAudioException("Реплика начинается за концом звука созвона.");
        }
        var result = new float[length];
        // Near the end of the file, fewer samples than length are requested, and the rest of the
        // array stays zero.
        var requested = (int)Math.Min(length, durationSamples - startSample);
        try
        {
            _reader.Seek(startSample);
            var filled = 0;
            // Read may return fewer samples than asked, so it is repeated; a return of 0 ends the
            // loop early.
            while (filled < requested)
            {
                var count = _reader.Read(result.AsSpan(filled, requested - filled));
                if (count == 0)
                {
                    break;
                }
                filled += count;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            throw new OverlapAudioException($"Звук созвона не читается: {error.Message}", error);
        }
        // Непрочитанный хвост остаётся тишиной.
        return result;
    }

    public void Dispose() => _reader.Dispose();
}

/// <summary>
/// Звук из рабочего файла диаризации, разбитого на блоки реплик.
/// </summary>
internal sealed class WorkingOverlapAudio : IOverlapAudio
{
    private readonly DiarizationAudioFile _file;
    private readonly Dictionary<long, DiarizationAudioBlock> _blocks;

    private WorkingOverlapAudio(DiarizationAudioFile file)
    {
        _file = file;
        // Keyed by block sequence; a duplicate Sequence in the file makes ToDictionary throw.
        _blocks = file.Blocks.ToDictionary(block => block.Sequence);
    }

    public static WorkingOverlapAudio Open(string iazdPath)
    {
        try
        {
            return new WorkingOverlapAudio(DiarizationAudioFile.Scan(iazdPath));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            throw new OverlapAudioException($"Рабочий звук не читается: {error.Message}", error);
        }
    }

    /// <summary>
    /// A new dictionary is built on each access; the start and the length are each divided by 16
    /// with truncation, so StartSample 16010 with 32000 samples gives (1000, 3000).
    /// </summary>
    public IReadOnlyDictionary<long, (long StartMs, long EndMs)> Spans =>
        _blocks.ToDictionary(
            pair => pair.Key,
            pair =>
            {
                var start = pair.Value.StartSample / OverlapAudioRange.SamplesPerMillisecond;
                return (start, start + pair.Value.Samples / OverlapAudioRange.SamplesPerMillisecond);
            });

    public float[] Read(long sequence, long startMs, long endMs)
    {
        var length = OverlapAudioRange.Samples(startMs, endMs);
        if (!_blocks.TryGetValue(sequence, out var block))
        {
            throw new OverlapAudioException("Реплики нет в рабочем звуке.");
        }
        // The start is in the same sample scale as block.StartSample.
        var startSample = startMs * OverlapAudioRange.SamplesPerMillisecond;
        var endSample = block.StartSample + block.Samples;
        // A range that does not overlap the block at all is rejected.
        if (startSample >= endSample || startSample + length <= block.StartSample)
        {
            throw new OverlapAudioException("Отрезок реплики лежит вне блока рабочего звука.");
        }
        // Часть отрезка перед началом блока остаётся тишиной.
        var result = new float[length];
        // With a block starting at sample 16000, startMs 900 gives destination 1600 and offset 0,
        // while startMs 1100 gives destination 0 and offset 1600.
        var destination = (int)Math.Max(0, block.StartSample - startSample);
        var offset = (int)Math.Max(0, startSample - block.StartSample);
        try
        {
            _file.ReadRange(block, offset, result.AsSpan(destination));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new OverlapAudioException($"Рабочий звук не читается: {error.Message}", error);
        }
        return result;
    }

    public void Dispose()
    {
    }
}
