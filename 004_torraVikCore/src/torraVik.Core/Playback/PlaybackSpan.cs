using System;

namespace torraVik.Core.Playback;

/// <summary>Отрезок канала в сэмплах оригинального потока.</summary>
/// <param name="Start">Начало отрезка.</param>
/// <param name="Length">Длина отрезка.</param>
internal readonly record struct PlaybackSpan(long Start, long Length)
{
    /// <summary>Конец отрезка.</summary>
    public long End => Start + Length;

    /// <summary>Отрезок между двумя моментами назначения.</summary>
    /// <param name="start">Начало.</param>
    /// <param name="end">Конец.</param>
    /// <returns>Отрезок.</returns>
    public static PlaybackSpan FromTime(TimeSpan start, TimeSpan end)
    {
        return new(PlaybackTime.ToSamples(start),
            PlaybackTime.ToSamples(end) - PlaybackTime.ToSamples(start));
    }
}
