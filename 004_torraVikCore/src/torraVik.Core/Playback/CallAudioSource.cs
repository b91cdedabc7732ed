using torraVik.Core.Audio;

namespace torraVik.Core.Playback;

/// <summary>
/// Звук созвона для плеера: все читаемые дорожки сессии, сведённые в один поток моно 16 кГц.
/// </summary>
/// <remarks>
/// Дорожка, которая короче записи, дальше звучит тишиной. Дорожка, чьи данные кончились раньше её
/// известной длины или не декодируются, считается повреждённой: чтение бросает
/// <see cref="CallAudioDamagedException"/> с местом начала несостоявшегося блока.
/// </remarks>
internal sealed class CallAudioSource : IDisposable
{
    /// <summary>Допуск на расхождение длины дорожки с декодированной: один кадр 20 мс.</summary>
    private const int LengthToleranceSamples = 320;

    private readonly Track[] _tracks;
    private readonly long _totalSamples;
    private float[] _scratch = [];

    private CallAudioSource(Track[] tracks, TimeSpan duration)
    {
        _tracks = tracks;
        Duration = duration;
        _totalSamples = PlaybackTime.ToSamples(duration);
    }

    /// <summary>Длина звука: самая длинная дорожка.</summary>
    public TimeSpan Duration { get; }

    /// <summary>Номер следующего сэмпла звука.</summary>
    public long Position { get; private set; }

    /// <summary>Открывает все дорожки сессии.</summary>
    /// <param name="info">Звук сессии.</param>
    /// <returns>Источник, стоящий в начале звука.</returns>
    /// <exception cref="InvalidOperationException">У сессии нет читаемых дорожек.</exception>
    /// <exception cref="InvalidDataException">Файл дорожки не Ogg Opus.</exception>
    public static CallAudioSource Open(CallAudioInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (info.Tracks.Count == 0)
        {
            throw new InvalidOperationException("У сессии нет дорожек для воспроизведения.");
        }

        var tracks = new List<Track>(info.Tracks.Count);
        try
        {
            foreach (CallAudioTrack track in info.Tracks)
            {
                tracks.Add(new Track(OggOpusSeekableReader.Open(track.FullPath), PlaybackTime.ToSamples(track.Duration)));
            }
        }
        catch
        {
            foreach (Track track in tracks)
            {
                track.Reader.Dispose();
            }

            throw;
        }

        return new CallAudioSource([.. tracks], info.Duration);
    }

    /// <summary>Декодирует и сводит следующий блок.</summary>
    /// <param name="block">Приёмник блока.</param>
    /// <param name="span">Место блока в звуке.</param>
    /// <returns>Число сэмплов блока; 0 — конец звука.</returns>
    /// <exception cref="CallAudioDamagedException">Дорожка повреждена в этом блоке.</exception>
    public int Read(float[] block, out PlaybackSpan span)
    {
        ArgumentNullException.ThrowIfNull(block);
        long start = Position;
        int length = (int)Math.Min(block.Length, Math.Max(0, _totalSamples - start));
        span = new PlaybackSpan(start, length);
        if (length == 0)
        {
            return 0;
        }

        Span<float> mix = block.AsSpan(0, length);
        mix.Clear();
        if (_scratch.Length < length)
        {
            _scratch = new float[length];
        }

        foreach (Track track in _tracks)
        {
            MixTrack(track, mix, start);
        }

        foreach (ref float sample in mix)
        {
            sample = Math.Clamp(sample, -1f, 1f);
        }

        Position = start + length;
        return length;
    }

    /// <summary>Переходит к точке <paramref name="position"/>, прижатой к длине звука.</summary>
    /// <param name="position">Точка звука.</param>
    public void Seek(TimeSpan position)
    {
        long sample = Math.Clamp(PlaybackTime.ToSamples(position < TimeSpan.Zero ? TimeSpan.Zero : position), 0, _totalSamples);
        foreach (Track track in _tracks)
        {
            track.Reader.Seek(sample);
        }

        Position = sample;
    }

    public void Dispose()
    {
        foreach (Track track in _tracks)
        {
            track.Reader.Dispose();
        }
    }

    /// <summary>Добавляет в блок сэмплы одной дорожки с места <paramref name="start"/>.</summary>
    private void MixTrack(Track track, Span<float> mix, long start)
    {
        int needed = (int)Math.Min(mix.Length, Math.Max(0, track.ExpectedSamples - start));
        int filled = 0;
        while (filled < needed)
        {
            int count;
            try
            {
                count = track.Reader.Read(_scratch.AsSpan(0, needed - filled));
            }
            catch (InvalidDataException exception)
            {
                throw new CallAudioDamagedException(PlaybackTime.ToTime(start), "Дорожка звука не декодируется.", exception);
            }

            if (count == 0)
            {
                if (start + filled < track.ExpectedSamples - LengthToleranceSamples)
                {
                    throw new CallAudioDamagedException(PlaybackTime.ToTime(start), "Дорожка звука оборвалась раньше своей длины.");
                }

                return;
            }

            Span<float> target = mix.Slice(filled, count);
            ReadOnlySpan<float> source = _scratch.AsSpan(0, count);
            for (int i = 0; i < count; i++)
            {
                target[i] += source[i];
            }

            filled += count;
        }
    }

    /// <summary>Открытая дорожка и её известная длина в сэмплах.</summary>
    private sealed record Track(OggOpusSeekableReader Reader, long ExpectedSamples);
}
